/*
 * Like the category detail, a numbered line tying an owner's SKU to a QC category under an ID,
 * plus an IQC value.
 */
namespace SCM.WMS7.DTO.Query
{
    public class SkuQcSettingDetailQueryDTO
    {
        public string CATEGORY_ID { get; set; }
        public string ID { get; set; }
        public string IQC { get; set; }
        public decimal LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
