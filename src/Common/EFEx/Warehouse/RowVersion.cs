namespace SCM.WMS7.Service.Common.EFEx.Warehouse
{
    /// <summary>Versions of a rule row (ROW_VERSION).</summary>
    public static class RowVersion
    {
        public const string V1 = "V1";
    }
}
