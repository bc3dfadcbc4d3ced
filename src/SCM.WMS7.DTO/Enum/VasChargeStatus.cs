namespace SCM.WMS7.DTO.Enum
{
    public enum VasChargeStatus
    {
        Billing,
        /// <summary>A charge being entered: VasChargeService saves new charges with CommonStatus.New and edits them under ProcessStatus.New (10).</summary>
        New = 10,
    }
}
