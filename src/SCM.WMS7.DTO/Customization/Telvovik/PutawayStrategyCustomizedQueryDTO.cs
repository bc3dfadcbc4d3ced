using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization.Telvovik
{
    /// <summary>A row of TelvovikSql.putawayStrategySerachSql: a location of an area with its ABC class, the receipt
    /// line its stock came in on and its stock / free room in LPNs.</summary>
    public class PutawayStrategyCustomizedQueryDTO
    {
        public string AREA_ID { get; set; }
        public decimal AREA_RATIO { get; set; }
        public string LOC { get; set; }
        public string LOC_ABC_SC { get; set; }
        public string RECEIPT_ID { get; set; }
        public decimal? RECEIPT_LINE_ID { get; set; }
        public decimal INV_LPN_QTY { get; set; }
        public decimal LOC_SURPLUS_LPN_QTY { get; set; }
    }
}
