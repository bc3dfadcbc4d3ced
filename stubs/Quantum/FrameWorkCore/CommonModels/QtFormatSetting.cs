// Stand-in for the maker's framework (Quantum.FrameWorkCore.CommonModels), which can't be had: the number of decimals per kind of value and the date format.
namespace Quantum.FrameWorkCore.CommonModels
{
    public class QtFormatSetting
    {
        public string Quantity { get; set; }
        public string WeightVolume { get; set; }
        public string UnitPrice { get; set; }
        public string Money { get; set; }
        public string Aging { get; set; }
        public string DateFormatString { get; set; }
    }
}
