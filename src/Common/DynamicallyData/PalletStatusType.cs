namespace SCM.WMS7.Service.Common.DynamicallyData
{
    /// <summary>
    /// The kinds of pallet status data PalletStatusService produces (the members the code names).
    /// </summary>
    public enum PalletStatusType
    {
        /// <summary>The pallets of a shipping container put together (BaseInfoService.244).</summary>
        United
    }
}
