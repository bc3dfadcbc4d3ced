// Stand-in for the maker's framework (Quantum.FrameWorkCore.Enum), which can't be had: how a wave is stocked
// up, as wave_template.WAVE_STOCKUP_MODE stores it.
namespace Quantum.FrameWorkCore.Enum
{
    public static class WaveStockUpMode
    {
        /// <summary>By order.</summary>
        public const string ORDER = "ORDER";
        /// <summary>By store (customer).</summary>
        public const string STORE = "STORE";
    }
}
