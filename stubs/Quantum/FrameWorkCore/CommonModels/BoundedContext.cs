// Stand-in for the maker's framework (Quantum.FrameWorkCore.CommonModels), which can't be had: the bounded contexts (systems) of the suite.
namespace Quantum.FrameWorkCore.CommonModels
{
    public static class BoundedContext
    {
        public enum CodeTableMap
        {
            WMS
        }
    }
}
