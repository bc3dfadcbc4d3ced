/*
 * Declares hooks for custom put-away handling. The receipt, move and replenishment methods each
 * receive the work context, the SKU, a source row and a decimal put-away quantity. Only the
 * receipt variant adds a receipt history row and an optional put-away rule detail, which defaults
 * to null. GetLocs returns a list of location strings.
 */
using System.Collections.Generic;
using Quantum.Framework;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.PutawayLoc.CustomizedFunction
{
    public interface ICustomizedFunction
    {
        /// <summary>
        /// 收货上架自定义处理方法
        /// </summary>
        void ReceiptPutawayFunction(IWmsWorkContext unity, sku sku, putaway_detail putawatyDetail, receipt_detail_history rdhModel, decimal putawayQty, putaway_rule_detail ruleDetail = null);

        /// <summary>
        /// 移库上架自定义处理方法
        /// </summary>
        void MovePutawayFunction(IWmsWorkContext unity, sku sku, inv_move_detail putawatyDetail,
            decimal putawayQty);

        /// <summary>
        /// 补货上架自定义处理方法
        /// </summary>
        void RepPutawayFunction(IWmsWorkContext unity, sku sku, replenishment putawatyDetail,
            decimal putawayQty);

        /// <summary>
        /// 获取集货区列表
        /// </summary>
        List<string> GetLocs();
       


    }
}
