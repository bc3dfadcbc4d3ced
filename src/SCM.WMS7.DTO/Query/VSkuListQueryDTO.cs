using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class VSkuListQueryDTO
    {
        public string IS_SERIAL { get; set; }
        public string IS_SHELF_LIFE { get; set; }
        public string LOT_TEMPLATE_ID { get; set; }
        public List<LotTemplateDetailQueryDTO> LotTemplateDetailList { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public List<PackDetailQueryDTO> PackDetailList { get; set; }
        public string RETURN_LOC { get; set; }
        public string RETURN_ZONE { get; set; }
        public string SERIAL_RULE_ID { get; set; }
        public decimal SHELF_LIFE_DAYS { get; set; }
        public string SHELF_LIFE_IN_DAYS { get; set; }
        public string SHELF_LIFE_OT_DAYS { get; set; }
        public string SHELF_LIFE_TYPE_SC { get; set; }
        public SkuSerialRule skuSerialRule { get; set; }
    }
}
