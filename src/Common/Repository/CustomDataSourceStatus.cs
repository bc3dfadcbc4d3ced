namespace SCM.WMS7.Service.Common.Repository
{
    /// <summary>The status of a custom data source (stored as its ordinal).</summary>
    public enum CustomDataSourceStatus
    {
        开放,
        审核,
    }
}
