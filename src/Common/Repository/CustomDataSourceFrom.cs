namespace SCM.WMS7.Service.Common.Repository
{
    /// <summary>Where a custom data source's data comes from (stored as its ordinal code).</summary>
    public enum CustomDataSourceFrom
    {
        库存查询,
    }
}
