namespace SCM.WMS7.DTO.Enum
{
    /// <summary>Sources of a manufacture requirement (string codes, compared with "FromSo" / "FromOms"): each value is its name.</summary>
    public static class ManufactureRequiredFromType
    {
        public const string FromSo = "FromSo";
        public const string FromOms = "FromOms";
        public const string FromManufacture = "FromManufacture";
    }
}
