/*
 * Holds one bottle setting row: the source SKU, vendor and module number, TARGET_ fields for the
 * same three, and the flavor, covering material, production line, owner and audit stamps.
 */
using SCM.WMS7.DTO.UserProfile;
namespace SCM.WMS7.DTO.Query
{
    public class BottleManageDto
    {
        public string COVERING_MATERIAL { get; set; }
        public string CREATED_BY { get; set; }
        /// <summary>
        /// The audit dates are nullable, so null means that no stamp was recorded.
        /// </summary>
        public DateTime? CREATED_DATE { get; set; }
        public string FLAVOR { get; set; }
        public string GUID { get; set; }
        public string MODULE_NUMBER { get; set; }
        public string OWNER_ID { get; set; }
        public string PRODUCTION_LINE_ID { get; set; }
        public string SKU_ID { get; set; }
        public string TARGET_MODULENUMBER { get; set; }
        public string TARGET_SKU_ID { get; set; }
        public string TARGET_VENDORID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string VENDORID { get; set; }
    }
}
