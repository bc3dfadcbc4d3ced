/*
 * Holds one per-SKU LPN setting for an owner and vendor: the LPN code and name, a creation flag, a
 * standard number, a tolerance ratio and audit stamps.
 */
using SCM.WMS7.DTO.UserProfile;
namespace SCM.WMS7.DTO.Query
{
    public class SkuLpnSettingDto
    {
        public string CREATED_BY { get; set; }
        public System.DateTime? CREATED_DATE { get; set; }
        public string ID { get; set; }
        public string IS_CREATE_LPN { get; set; }
        public string LPN_CODE { get; set; }
        public string LPN_NAME { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        /// <summary>
        /// Not nullable, so an unset value reads as 0 instead of as missing.
        /// </summary>
        public decimal STANDARD_NUMBER { get; set; }
        public int? TOLERANCE_RATIO { get; set; }
        public string UPDATED_BY { get; set; }
        public System.DateTime? UPDATED_DATE { get; set; }
        public string VENDORID { get; set; }
        public string VENDOR_NAME { get; set; }
    }
}
