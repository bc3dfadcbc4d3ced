using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    /// <summary>A stock-by-SKU-and-location row filled from vinv_sku_loc (BaseInfoService: Map{List{vinv_sku_loc}, List{VInvSkuLocQueryDTO2}}): it carries the view's columns.</summary>
    public class VInvSkuLocQueryDTO2
    {
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public decimal INV_QTY { get; set; }
        public string LOC { get; set; }
        public decimal STOCKUP_QTY { get; set; }
    }
}
