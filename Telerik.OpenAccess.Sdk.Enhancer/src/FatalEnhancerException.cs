/*
 * Serializable enhancer exception carrying a message, constructible only inside this assembly.
 */
using System;

namespace Telerik.OpenAccess.Sdk.Enhancer
{
    [Serializable]
    public class FatalEnhancerException : System.Exception
    {
        internal FatalEnhancerException(string errTxt) : base(errTxt) { }
    }
}
