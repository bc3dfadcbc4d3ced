namespace SCM.WMS7.DTO.Excel
{
    /// <summary>
    /// Holds the SKU property result code OK as a string constant.
    /// </summary>
    public static class SkuProperty
    {
        public const string OK = "OK";
    }
}
