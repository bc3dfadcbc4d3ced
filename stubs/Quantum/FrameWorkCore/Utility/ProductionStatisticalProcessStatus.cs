// Stand-in for the maker's framework (Quantum.FrameWorkCore.Utility), which can't be had: the status codes of a
// production statistical order (production_statistical.STATUS, an int; the sys codes of code type
// "ProductionStatistical", "10" being the first status).
namespace Quantum.FrameWorkCore.Utility
{
    public static class ProductionStatisticalProcessStatus
    {
        public const int New = 10;
    }
}
