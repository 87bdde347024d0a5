/*
 * Defines the attribute the C# compiler marks extension methods with, for frameworks that lack it.
 */
using System;
using System.Security.Permissions;

namespace System.Runtime.CompilerServices {
  [AttributeUsage (AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Assembly)]
  internal sealed class ExtensionAttribute : Attribute {}
}
