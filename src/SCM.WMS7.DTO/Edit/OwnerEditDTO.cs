using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class OwnerEditDTO
    {
        public string ALLOCATE_RULE_ID { get; set; }
        public string DISTRIBUTE_RULE_ID { get; set; }
        public string FINANCE_LOGISTICAL_CTRL_SC { get; set; }
        public string INVCOUNT_DIFFER_RULE_ID { get; set; }
        public string INVCOUNT_RULE_ID { get; set; }
        public string IS_LOGISTICS_FINANCE { get; set; }
        public string LOGISTICS_FINANCE_CHECK { get; set; }
        public string LOT_TEMPLATE_ID { get; set; }
        public string MERGE_RULE_ID { get; set; }
        public string MOVE_PUTAWAY_RULE_ID { get; set; }
        public string OWNER_ADDRESS { get; set; }
        public string OWNER_CITY { get; set; }
        public string OWNER_CONTACT1 { get; set; }
        public string OWNER_COUNTY { get; set; }
        public string OWNER_ID { get; set; }
        /// <summary>The owner's name (owner.OWNER_NAME), which the owner's save maps onto the row.</summary>
        public string OWNER_NAME { get; set; }
        public string OWNER_PHONE1 { get; set; }
        public string OWNER_PHONE2 { get; set; }
        public string OWNER_STATE { get; set; }
        public string OWNER_UDF1 { get; set; }
        public string OWNER_ZIP { get; set; }
        public List<OwnerAlrSettingEditDTO> OwnerAlrSettingList { get; set; }
        public string PACK_ID { get; set; }
        public string PALLETIZED_RULE_ID { get; set; }
        public string PREALLOCATE_RULE_ID { get; set; }
        public string PUTAWAY_RULE_ID { get; set; }
        public string QC_RULE_ID { get; set; }
        public string REP_PUTAWAY_RULE_ID { get; set; }
        public string ROTATION_RULE_ID { get; set; }
        public string SERIAL_CONTROL { get; set; }
        public string SERIAL_RULE_ID { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string STOCKUP_RULE_ID { get; set; }
        public string STORAGE_GEN_MODE { get; set; }
        public string VALIDATION_IN_RULE_ID { get; set; }
        public string VALIDATION_OT_RULE_ID { get; set; }
        public string WH_ID { get; set; }
        public decimal? CREDIT_LIMIT { get; set; }
    }
}
