/*
 * Filter for lot templates by id, warehouse and active flag.
 */
namespace SCM.WMS7.DTO.Query
{
    public class LotTemplateQueryDTO
    {
        public string IS_ACTIVE { get; set; }
        public string LOT_TEMPLATE_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
