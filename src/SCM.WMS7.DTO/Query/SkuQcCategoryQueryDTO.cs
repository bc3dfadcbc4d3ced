namespace SCM.WMS7.DTO.Query
{
    /// <summary>A SKU QC category filled from sku_qc_category (SkuQcCategoryService): it carries that table's columns.</summary>
    public class SkuQcCategoryQueryDTO
    {
        public string CATEGORY_ID { get; set; }
        public string ID { get; set; }
        public string WH_ID { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}
