/*
 * One import row pairing a SKU_ID with a LOT_ATTR01 value.
 */
namespace SCM.WMS7.DTO.Customization.Brirario
{
    public class LotAttributeSkuImportDTO
    {
        public string LOT_ATTR01 { get; set; }
        public string SKU_ID { get; set; }
    }
}
