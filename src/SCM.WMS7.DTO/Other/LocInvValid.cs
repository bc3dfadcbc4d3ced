using System;
using System.Collections.Generic;
using SCM.WMS7.DTO.Exceptions;

namespace SCM.WMS7.DTO.Other
{
    /// <summary>
    /// Stock held on one location, as the location suggestion and constraint checks read it.
    /// </summary>
    public class LocInvValid
    {
        private readonly Func<decimal> _repUnconfirmQtyFunc;

        public LocInvValid()
        {
        }

        /// <param name="repUnconfirmQtyFunc">reads the quantity of unconfirmed replenishment moving to the location; null when there is none</param>
        public LocInvValid(Func<decimal> repUnconfirmQtyFunc)
        {
            _repUnconfirmQtyFunc = repUnconfirmQtyFunc;
        }

        /// <summary>Unconfirmed replenishment quantity moving to the location (read on demand).</summary>
        public decimal RepUnconfirmQty => _repUnconfirmQtyFunc == null ? 0 : _repUnconfirmQtyFunc();

        public virtual List<string> CaseIds { get; set; }
        public virtual List<string> LpnIds { get; set; }
        public decimal? InvOriginalQty { get; set; }
        public decimal? InvQty { get; set; }
        public decimal? LOC_REP_UNCONFIRM_QTY { get; set; }
        public Dictionary<string, LocSkuValid> LocSkuVaild { get; set; }
        public SkuSummaryValid SkuSummary { get; set; }
        public decimal? UsedVolume { get; set; }
        public decimal? UsedWeight { get; set; }
    }
}
