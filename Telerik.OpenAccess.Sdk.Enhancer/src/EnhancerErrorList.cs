/*
 * Collects enhancer diagnostics and fills in their source positions from the debug sequence points
 * that Mono.Cecil attaches to IL instructions. Add skips an entry already in the list and counts
 * only errors, not warnings or info entries.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using System.Collections;
using System;

namespace Telerik.OpenAccess.Sdk.Enhancer

{
	[Serializable()] 
	public class EnhancerErrorList
	{
		private readonly ArrayList errors = new ArrayList();
		private int numErrors;

		public EnhancerErrorList()
		{
		}

		public ArrayList ErrorList
		{
			get
			{
				return errors;
			}
		}
		
		public int NumberOfErrors
		{
			get
			{
				return numErrors;
			}
		}
		
		public void Add(EnhancerError newErr)
		{
			// Contains uses EnhancerError's default equality, which that class does not override,
			// so only the same instance counts as a duplicate.
			if (!errors.Contains(newErr))
			{
				errors.Add(newErr);
				if (newErr.IsError)
				{
					numErrors++;
				}
			}
		}
		
		/// <summary>
		/// Searches backwards from the instruction for the nearest sequence point, then forwards if
		/// none comes before it; the error is left unchanged when there is none in either
		/// direction.
		/// </summary>
		internal void AddLocation(EnhancerError error, Instruction instr)
		{
			Instruction temp = instr;
			do
			{
				//look upwards
				if (temp.SequencePoint != null)
				{
					error.FileName = temp.SequencePoint.Document.Url;
					error.Line = temp.SequencePoint.StartLine;
					error.Column = temp.SequencePoint.StartColumn;
					return;
				}
				
				temp = temp.Previous;
			} while (temp != null);
			
			temp = instr;
			do
			{
				//look downwards, exactly the same
				if (temp.SequencePoint != null)
				{
					error.FileName = temp.SequencePoint.Document.Url;
					error.Line = temp.SequencePoint.StartLine;
					error.Column = temp.SequencePoint.StartColumn;
					return;
				}

				temp = temp.Next;
			} while (temp != null);
		}
		
		/// <summary>
		/// Takes the first sequence point with a document URL from any method body of the type, in
		/// method order; the error is left unchanged if none is found.
		/// </summary>
		internal void AddLocation(EnhancerError error, TypeDefinition typedef)
		{
			foreach (MethodDefinition mdef in typedef.Methods)
			{
				if (mdef.Body != null && mdef.Body.Instructions != null)
				{
					foreach (Instruction instr in mdef.Body.Instructions)
					{	//just the first one will do, for source open feature
						if (instr.SequencePoint != null && instr.SequencePoint.Document != null && instr.SequencePoint.Document.Url != null)
						{
							error.FileName = instr.SequencePoint.Document.Url;
							error.Line = instr.SequencePoint.StartLine;
							error.Column = instr.SequencePoint.StartColumn;
							return;
						}
					}
				}
			}
		}
	}
}
