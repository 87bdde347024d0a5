/*
 * Rewrites one IL method with Mono.Cecil so that taking the address of a persistent field still
 * goes through the field's generated accessors. LoadFieldAddress is called with offset at the
 * instruction that loads the field address. It calls GetConsumingInstruction, which walks forward
 * and tracks stack depth with GetStackPopOffset and GetStackPushOffset to find the instruction
 * that uses the address. It then inserts a getter call and a save of the field owner into a new
 * local before the address load. It also queues a setter call in the caller's insertList under the
 * consuming instruction, for the caller to insert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using System.IO;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using Mono.Collections.Generic;

namespace Telerik.OpenAccess.Sdk.Enhancer
{
    class CecilValueTypeAwareness
    {
        /// <summary>
        /// Suffix for the names of generated locals. It is pre-incremented, so this instance's
        /// first owner local is owner1 and the next is owner2.
        /// </summary>
        int variableCounter = 0;

        readonly MethodDefinition method;
        /// <summary>
        /// Indices such as offset refer to this list, and each Insert shifts every later index by
        /// one.
        /// </summary>
        readonly Collection<Instruction> instructions;
        readonly ModuleDefinition module;
        readonly EnhancerErrorList errors;
        readonly TypeDefinition generatedType;
        /// <summary>
        /// Supplies a field's getter and setter, the persistence metadata and the void type used
        /// when counting pushes.
        /// </summary>
        readonly CecilPersistentBuilder builder;

        internal CecilValueTypeAwareness(ModuleDefinition module, MethodDefinition method, Collection<Instruction> instr, EnhancerErrorList errorList, TypeDefinition genType, CecilPersistentBuilder builder)
        {
            this.module = module;
            this.method = method;
            this.instructions = instr;
            this.errors = errorList;
            this.generatedType = genType;
            this.builder = builder;
        }

        /// <summary>
        /// Just before the address load, the owner must be on top of the stack. Each inserted
        /// instruction increments offset, so on return offset again indexes the same address load.
        /// A field without both a getter and a setter is left untouched.
        /// </summary>
        internal void LoadFieldAddress(FieldReference fieldref, Dictionary<Instruction, List<Instruction>> insertList, ref int offset)
        {
            MethodReference getter = builder.GetGetterForField(fieldref);
            MethodReference setter = builder.GetSetterForField(fieldref);

            if (getter != null && setter != null)  //Persistent field
            {
                bool isThisPointer;
                bool doGetterCheck = true;
                bool doSetterCheck = true;

                // The search starts after the address load, with the address as the one tracked
                // stack value.
                Instruction consumingInstr = GetConsumingInstruction(offset + 1, out isThisPointer);
                if (consumingInstr == null)
                    return;

                // For an embedded persistent field type, no getter call is made. If the address is
                // also the this argument of an instance call, no setter call is queued either.
                if (builder.Metadata.IsPersistent(fieldref.FieldType) && fieldref.FieldType.Resolve().IsEmbedded())
                {
                    doGetterCheck = false;
                    if (isThisPointer)
                        doSetterCheck = false;
                }

                // Dup, call getter, pop leaves the stack as it was, so the address load still
                // finds its owner.
                if (doGetterCheck)
                {
                    //execute the getter automatically
                    instructions.Insert(offset++, method.Body.GetILProcessor().Create(OpCodes.Dup));
                    instructions.Insert(offset++, method.Body.GetILProcessor().Create(OpCodes.Call, module.Import(getter)));
                    instructions.Insert(offset++, method.Body.GetILProcessor().Create(OpCodes.Pop));
                }

                if (doSetterCheck)
                {
                    TypeReference owner = module.Import(getter.DeclaringType);

                    //keep the field owner in a variable
                    VariableDefinition ownerVariable = null;

                    // A value-type owner is on the stack as an address rather than an object
                    // reference, so the local is typed as a reference to the owner type.
                    if (owner.IsValueType)
                    {
                        //to be perfectly save, this should be a byref-type,
                        //but there is no way to verify the byref type from an actor method in the target typesystem,
                        //hence, we have to change our design, so that there are no byref types in the actor methods.
                        ownerVariable = new VariableDefinition("owner" + (++variableCounter),  owner.MakeByReferenceType());
                    }
                    else
                    {
                        ownerVariable = new VariableDefinition("owner" + (++variableCounter), owner);
                    }
                    method.Body.Variables.Add(ownerVariable);
                    // Added locals need the localsinit flag so they are zero-initialized on entry.
                    method.Body.InitLocals = true;
                    // Dup plus stloc keeps the owner on the stack for the address load and saves a
                    // copy for the queued setter call.
                    instructions.Insert(offset++, method.Body.GetILProcessor().Create(OpCodes.Dup));
                    instructions.Insert(offset++, method.Body.GetILProcessor().Create(OpCodes.Stloc, ownerVariable));

                    //mark the change of the field

                    List<Instruction> insertAfter;

                    // Several address loads can share one consumer, for example two field
                    // addresses passed to one call. Their queued instructions are appended to the
                    // same list in the order LoadFieldAddress is called.
                    if (!insertList.TryGetValue(consumingInstr, out insertAfter))
                    {
                        insertAfter = new List<Instruction>();
                        insertList.Add(consumingInstr, insertAfter);
                    }
                    
                    // The queued sequence pushes the saved owner twice, reads the field's current
                    // value through one copy, and calls the setter with the owner and that value.
                    insertAfter.Add(method.Body.GetILProcessor().Create(OpCodes.Ldloc, ownerVariable));
                    insertAfter.Add(method.Body.GetILProcessor().Create(OpCodes.Dup));
                    insertAfter.Add(method.Body.GetILProcessor().Create(OpCodes.Ldfld, module.Import(fieldref)));
                    insertAfter.Add(method.Body.GetILProcessor().Create(OpCodes.Call, module.Import(setter)));
                    
                }
            }
        }

        /// <summary>
        /// We know, that we want the address of a field. What is the next instruction, that consumes this address?
        /// This is a little bit problematic, because we do not know (indirect) the number of operands of all methods we are calling.
        /// So we count the number of pops and return the first instruction, where the stack diff is less than 0.
        /// 
        /// Observed problems with VB code: IL Stloc statments are ommitted. Instead, some statements like call instanceMethod call the method
        /// and replace the variable on the stack.
        /// 
        /// isThisPointer marks instructions, which are method calls on the instance we want to enhance
        /// </summary>
        private Instruction GetConsumingInstruction(int startInstrIndex, out bool isThisPointer)
        {
            isThisPointer = false;
            // The address starts as one tracked item. Example: ldflda, then ldc.i4.1, then call
            // instance void S::Add(int32). The ldc takes the count to 2, the call pops this plus
            // one argument, and 2-2=0, so the call is returned with isThisPointer true.
            int stackcount = 1;
            int i = startInstrIndex;
            int index = -1;
            while (i < instructions.Count && index == -1)
            {
                OpCode op = instructions[i].OpCode;
                // A linear scan cannot follow a jump. Any branch met before the consumer is
                // recorded as an error at that instruction, and an EnhancerException aborts the
                // enhancement.
                if (op.FlowControl == FlowControl.Branch
                        || op.FlowControl == FlowControl.Cond_Branch)
                {
                    int offset = instructions[i].Offset;
                    string error = "Telerik Data Access enhancer cannot track changes for branch (offset " + offset + "). Make branch evaluation outside method call.";
                    EnhancerError err = new EnhancerError(null, error, -1, generatedType.FullName, method.Name, null, null, EnhancerError.MessageType.TypeError);
                    err.HelpKeyword = "ValueTypeAwareness.GetConsumingInstruction";
                    errors.AddLocation(err, instructions[i]);
                    errors.Add(err);
                    throw new EnhancerException(err);
                }

                Instruction instr = instructions[i];
                // Pops are applied before pushes, so an instruction that consumes the address is
                // found even when it also pushes a result.
                stackcount += GetStackPopOffset(instr);
                if (stackcount <= 0)
                {
                    isThisPointer = false;
                    index = i;
                    //determine, if the value is used to call a persistent public method like incrementInt()
                    if (instr.Operand is MethodReference)
                    {
                        MethodReference call = (MethodReference)instr.Operand;
                        MethodDefinition callRes = call.Resolve();

                        if (callRes.HasThis)
                        {
                            // A count of exactly 0 means the address was the deepest popped value,
                            // which is the this argument of an instance call. Below 0, it was a
                            // later argument. Newobj is excluded because its this is the new
                            // object, not a stack value.
                            if (!instr.OpCode.Equals(OpCodes.Newobj) && stackcount == 0)
                                isThisPointer = true;
                        }
                    }
                }

                stackcount += GetStackPushOffset(instr);
                i++;
            }

            return instructions[index];
        }


        /// <summary>
        /// Returns the number of values instr pops, as a negative number. For Varpop, an instance
        /// method not called through newobj pops one value for this plus one per parameter. So call
        /// instance void C::M(int32, int32) gives -3, and newobj of a two-parameter constructor
        /// gives -2. A non-method operand, a missing operand or an unlisted behaviour throws
        /// FatalEnhancerException.
        /// </summary>
        private int GetStackPopOffset(Instruction instr)
        {
            OpCode op = instr.OpCode;
            switch (op.StackBehaviourPop)
            {
                case StackBehaviour.Pop0:
                    return 0;
                case StackBehaviour.Pop1:
                case StackBehaviour.Popi:
                case StackBehaviour.Popref:
                    return -1;
                case StackBehaviour.Pop1_pop1:
                case StackBehaviour.Popi_pop1:
                case StackBehaviour.Popi_popi:
                case StackBehaviour.Popi_popi8:
                case StackBehaviour.Popi_popr4:
                case StackBehaviour.Popi_popr8:
                case StackBehaviour.Popref_pop1:
                case StackBehaviour.Popref_popi:
                    return -2;
                case StackBehaviour.Popi_popi_popi:
                case StackBehaviour.Popref_popi_popi:
                case StackBehaviour.Popref_popi_popi8:
                case StackBehaviour.Popref_popi_popr4:
                case StackBehaviour.Popref_popi_popr8:
                case StackBehaviour.Popref_popi_popref:
                    return -3;
                case StackBehaviour.Varpop:
                    {
                        int pop = 0;
                        object operand = instr.Operand;
                        if (operand != null)
                        {
                            if (operand is MethodReference)
                            {
                                MethodReference methodref = (MethodReference)operand;
                                if (!methodref.Resolve().IsStatic)
                                    if (!instr.OpCode.Equals(OpCodes.Newobj))
                                        pop--;
                                pop -= methodref.Parameters.Count;
                            }
                            else
                                throw new FatalEnhancerException("Unexpected operand: " + instr.OpCode + " " + operand);
                        }
                        else
                            throw new FatalEnhancerException("Unexpected: StackBehaviour.Varpop without operand: " + instr.OpCode);
                        return pop;
                    }
                default:
                    throw new FatalEnhancerException("Internal error: Unknown StackBehaviourPop" + op.StackBehaviourPop);
            }
        }

        /// <summary>
        /// Returns how many values instr pushes. For Varpush, one is counted for a non-void return
        /// type and one for newobj on a constructor, so both newobj and call int32 M() give 1.
        /// Error cases throw as in GetStackPopOffset.
        /// </summary>
        private int GetStackPushOffset(Instruction instr)
        {
            OpCode op = instr.OpCode;
            switch (op.StackBehaviourPush)
            {
                case StackBehaviour.Push0:
                    return 0;

                case StackBehaviour.Push1:
                case StackBehaviour.Pushi:
                case StackBehaviour.Pushi8:
                case StackBehaviour.Pushr4:
                case StackBehaviour.Pushr8:
                case StackBehaviour.Pushref:
                    return 1;

                case StackBehaviour.Push1_push1:
                    return 2;
                case StackBehaviour.Varpush:
                    {
                        int push = 0;
                        object operand = instr.Operand;
                        if (operand != null)
                        {
                            if (operand is MethodReference)
                            {
                                MethodReference methodref = (MethodReference)operand;
                                if (methodref.ReturnType != null && !methodref.GetReturnType().IsOfType(builder.TypeOfVoid))
                                    push++;
                                if (methodref.Resolve().IsConstructor)
                                    if (instr.OpCode.Equals(OpCodes.Newobj))
                                        push++;
                            }
                            else
                                throw new FatalEnhancerException("Unexpected operand: " + instr.OpCode + " " + operand);
                        }
                        else
                            throw new FatalEnhancerException("Unexpected: StackBehaviour.Varpush without operand: " + instr.OpCode);
                        return push;
                    }
                default:
                    throw new FatalEnhancerException("Internal error: Illegal StackBehaviourPush" + op.StackBehaviourPush);
            }
        }
    }
}
