using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class VInventoryQueryDTO
    {
        public decimal AVAILABLE_QTY { get; set; }
        public string CASE_ID { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public decimal INV_QTY { get; set; }
        public string ITEM_CODE { get; set; }
        public string KEY_LOT { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string LOT_ATTR12 { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string LICENSEPLATE_NUM { get; set; }
        public string LOC_ID { get; set; }
        public string MANAGENO { get; set; }
        public List<LotTemplateDetailQueryDTO> lotTemplateDetailQueries { get; set; }
    }
}
