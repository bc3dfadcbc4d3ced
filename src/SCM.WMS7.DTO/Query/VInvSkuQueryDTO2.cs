using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    /// <summary>A stock-by-SKU row filled from vinv_sku (BaseInfoService: Map{List{vinv_sku}, List{VInvSkuQueryDTO2}}): it carries the view's columns.</summary>
    public class VInvSkuQueryDTO2
    {
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public decimal INV_QTY { get; set; }
        public decimal? STOCKUP_QTY { get; set; }
    }
}
