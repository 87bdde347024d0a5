/*
 * Debug tracing: Write and WriteLine print to the console only while the static Enabled flag,
 * false by default, is set.
 */
using System;

namespace Telerik.OpenAccess.Sdk.Enhancer
{
  internal sealed class DBG
  {
    internal static bool Enabled = false;

    public DBG()
    {
    }

    internal static void WriteLine( string x )
    {
      if( Enabled )
        Console.WriteLine( x );
    }

    internal static void Write( string x )
    {
      if( Enabled )
        Console.Write( x );
    }
  }
}
