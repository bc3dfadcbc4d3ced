using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    /// <summary>A stock-by-pallet row filled from vinv_lot_loc_lpn (BaseInfoService: Map{vinv_lot_loc_lpn, VInvLotLocLpnQueryDTO2}): it carries the view's columns.</summary>
    public class VInvLotLocLpnQueryDTO2
    {
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public decimal INV_DAYS { get; set; }
        public decimal INV_QTY { get; set; }
    }
}
