/*
 * Maps a SKU, vendor and module number for an owner and production line to a target SKU, target
 * vendor and target module number, with a covering material and a GUID.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class BottleManageEditDTO
    {
        public string COVERING_MATERIAL { get; set; }
        public string GUID { get; set; }
        public string MODULE_NUMBER { get; set; }
        public string OWNER_ID { get; set; }
        public string OWNER_NAME { get; set; }
        public string PRODUCTION_LINE_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string TARGET_MODULENUMBER { get; set; }
        public string TARGET_SKU_ID { get; set; }
        public string TARGET_VENDORID { get; set; }
        public string VENDORID { get; set; }
        public string VENDOR_NAME { get; set; }
    }
}
