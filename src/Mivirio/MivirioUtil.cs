namespace SCM.WMS7.Service.Mivirio
{
    /// <summary>Pallet-height codes of the Mivirio putaway (a pallet's code decides the lowest location HEIGHT it fits: 2.1 / 1.8 / 1.5).</summary>
    public static class MivirioUtil
    {
        public const string HighLpnHight = "HighLpnHight";
        public const string MiddleLpnHight = "MiddleLpnHight";
        public const string ShortLpnHight = "ShortLpnHight";
    }
}
