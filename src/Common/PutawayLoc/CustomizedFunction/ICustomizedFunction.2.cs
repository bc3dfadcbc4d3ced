/*
 * Customized putaway hooks for receipt, inventory move and replenishment, each given the work
 * context, SKU, source record and quantity.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.PutawayLoc.CustomizedFunction
{
    public interface ICustomizedFunction
    {
        /// <summary>
        /// ruleDetail defaults to null, so callers lacking a rule detail can omit it.
        /// </summary>
        void ReceiptPutawayFunction(IWmsWorkContext unity, sku sku, putaway_detail putawatyDetail, receipt_detail_history rdhModel,
            decimal putawayQty, putaway_rule_detail ruleDetail = null);

        void MovePutawayFunction(IWmsWorkContext unity, sku sku, inv_move_detail putawatyDetail, decimal putawayQty);

        void RepPutawayFunction(IWmsWorkContext unity, sku sku, replenishment putawatyDetail, decimal putawayQty);

        List<string> GetLocs();
    }
}
