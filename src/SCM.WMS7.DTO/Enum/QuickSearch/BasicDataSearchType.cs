namespace SCM.WMS7.DTO.Enum.QuickSearch
{
    /// <summary>The basic-data modules the quick search looks in (one data source repository each).</summary>
    public enum BasicDataSearchType
    {
        Carrier,
        Customer,
        Owner,
        Sku,
        SysSetting,
        Vendor,
    }
}
