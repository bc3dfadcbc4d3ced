using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SkuEditDTO
    {
        public string ALLOCATE_RULE_ID { get; set; }
        public decimal AVERAGE_SHPPPING_QTY { get; set; }
        public string CARTON_GROUP { get; set; }
        public string COUNTRY_OF_ORIGIN { get; set; }
        public string DOMAIN_NAME { get; set; }
        public string HS_CODE { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_QC { get; set; }
        public string IS_TRACK_VENDOR { get; set; }
        public string LOC_GROUP { get; set; }
        public string LOT_TEMPLATE_ID { get; set; }
        public string MOVE_PUTAWAY_RULE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string OWNER_NAME { get; set; }
        public string PACK_ID { get; set; }
        public string PALLETIZED_RULE_ID { get; set; }
        public string PREALLOCATE_RULE_ID { get; set; }
        public string PUTAWAY_LOC { get; set; }
        public string PUTAWAY_RULE_ID { get; set; }
        public string QC_RULE_ID { get; set; }
        public string REP_PUTAWAY_RULE_ID { get; set; }
        public string RETURN_ZONE { get; set; }
        public string ROTATION_RULE_ID { get; set; }
        public string SERIAL_RULE_ID { get; set; }
        public decimal? SHELF_LIFE_DAYS { get; set; }
        public decimal? SHELF_LIFE_IN_DAYS { get; set; }
        public int? SHELF_LIFE_OT_DAYS { get; set; }
        public string SKU_CLASS_ID { get; set; }
        public string SKU_CLASS_ID2 { get; set; }
        public string SKU_CLASS_NAME { get; set; }
        public string SKU_CLASS_NAME2 { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_NAME2 { get; set; }
        public string SKU_SPEC { get; set; }
        public string STOCKUP_RULE_ID { get; set; }
        public decimal TURNOVER_DAYS { get; set; }
        public string VALIDATION_IN_RULE_ID { get; set; }
        public string WH_ID { get; set; }
        public string ZONE_ID { get; set; }
        public decimal? FREE_STORAGE_DAYS { get; set; }
        public string INVCOUNT_DIFFER_RULE_ID { get; set; }
        public string IN_LOC { get; set; }
        public string PUTAWAY_LOC_SC { get; set; }
        public string QC_IN_LOC { get; set; }
        public string QC_OUT_LOC { get; set; }
        public string RETURN_LOC { get; set; }
        public List<SkuPackEditDTO> SkuPackList { get; set; }
        public List<SkuRelatedVendorEditDTO> SkuRelatedVendorList { get; set; }
        public string SKU_UDF1 { get; set; }
        public string SKU_UDF2 { get; set; }
    }
}
