/*
 * Identifies a SKU QC setting by ID, owner and SKU.
 */
namespace SCM.WMS7.DTO.Query
{
    public class SkuQcSettingQueryDTO
    {
        public string ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
