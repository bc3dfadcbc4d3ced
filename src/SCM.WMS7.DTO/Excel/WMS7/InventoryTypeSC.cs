namespace SCM.WMS7.DTO.Excel.WMS7
{
    /// <summary>
    /// Holds the inventory type codes CompletePackage and Scatter as strings.
    /// </summary>
    public static class InventoryTypeSC
    {
        public const string CompletePackage = "CompletePackage";
        public const string Scatter = "Scatter";
    }
}
