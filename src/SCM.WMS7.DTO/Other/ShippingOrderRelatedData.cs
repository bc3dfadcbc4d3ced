using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public abstract class ShippingOrderRelatedData
    {
        public bool IsNoTracking { get; set; }
        public string OrderId { get; set; }
        public List<inv_move_pick_detail> Picks { get; set; }
        public List<BarcodeRuleDetailQueryDTO> details { get; set; }
    }
}
