namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Cover is 0, AutoMapper 1 and IdMatched 2; Cover is the default.
    /// </summary>
    public enum MasterDataSyncMethod
    {
        Cover,
        AutoMapper,
        IdMatched,
    }
}
