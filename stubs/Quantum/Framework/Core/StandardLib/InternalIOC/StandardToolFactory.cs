// Stand-in for the maker's framework (Quantum.Framework.Core.StandardLib.InternalIOC), which can't be had:
// access to the application's settings (section AppSettings, else the top level of the configuration).
namespace Quantum.Framework.Core.StandardLib.InternalIOC
{
    public static class StandardToolFactory
    {
        private static readonly StandardTool instance = new StandardTool();

        public static StandardTool ToolInstanst => instance;
    }
}
