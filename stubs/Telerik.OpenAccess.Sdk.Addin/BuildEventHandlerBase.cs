// Stand-in for the IDE add-in's build event handler, a host that this machine lacks. It keeps what
// the enhancer hands back, where a caller can read it.
namespace Telerik.OpenAccess.Sdk.Addin.Core
{
    public class BuildEventHandlerBase
    {
        /// <summary>The error list of the last enhancer run handed back.</summary>
        public static object Result { get; set; }

        /// <summary>The number of errors in that list.</summary>
        public static int ErrorCount { get; set; }

        public static void ProvideResult(object result, int errorCount)
        {
            Result = result;
            ErrorCount = errorCount;
        }
    }
}
