/*
 * Carries the owner and SKU ids for a SKU extension import.
 */
namespace SCM.WMS7.DTO.Import.beldebex
{
    public class ImportSkuExtendDTO
    {
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
