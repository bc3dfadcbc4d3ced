namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Codes of replenishment.EXCESS_STOCKUP_STATUS_SC (a string column; WaveAppService accepts
    /// only "C" or "Y", as Constant.ExcessStockupStatus).
    /// </summary>
    public static class ReplenishmentExcessStockupStatus
    {
        public const string None = "N";
        public const string Open = "Y";
        public const string Complete = "C";
    }
}
