/*
 * Keeps per-LPN BOM set counts in step with stock-up: quantities for a BOM's main component are
 * summed per LPN, converted to sets and taken from or returned to the matching lpn_bom rows.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService
    {
        /// <summary>
        /// 配货更新配备信息
        /// </summary>
        private void UpdateStockupBomInfo(shipping_order_detail detail, List<bom_detail> bomDetails, bool IsForward,
            List<shipping_stockup_detail> nowStcokupDetails, Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo)
        {
            if (string.IsNullOrWhiteSpace(detail.BOM_SKU))
                return;
            // Only main-component lines drive set counts, so other components of the same BOM
            // leave lpn_bom untouched.
            var CanControlCom = bomDetails.Any(a => a.BOM_ID == detail.BOM_SKU && a.IS_MAIN_CONPONENT == "Y" && a.COMPONENT_SKU_ID == detail.SKU_ID);
            if (!CanControlCom)
                return;
            // Cannot throw, because the check above guarantees a matching row.
            var bom = bomDetails.First(f => f.BOM_ID == detail.BOM_SKU && f.COMPONENT_SKU_ID == detail.SKU_ID);
            // Details with no LPN are skipped, and the rest give the total stock-up per LPN.
            var sameBomStockupDetails = nowStcokupDetails.Where(w => !CommonMethod.CheckIsNull(w.LPN_ID)).GroupBy(g => g.LPN_ID)
                .ToDictionary(k => k.Key, v => v.Sum(s => s.STOCKUP_QTY));
            var lpnIds = sameBomStockupDetails.Keys.ToList();
            var lpnBoms = repo.GetByQueryAsync<lpn_bom>(q => lpnIds.Contains(q.LPN_ID) && q.BOM_ID == detail.BOM_SKU).Result;
            foreach (var lpnBom in lpnBoms)
            {
                // The key exists because rows were queried by these LPN ids; for example, 12 units
                // with BOM_QTY 4 give 3 sets.
                var changeStockupBomQty = sameBomStockupDetails[lpnBom.LPN_ID] / bom.BOM_QTY;
                if (IsForward)
                {
                    // Forward stock-up consumes sets, floored at zero.
                    lpnBom.STOCKUP_SET_QTY -= changeStockupBomQty;
                    if (lpnBom.STOCKUP_SET_QTY < 0)
                        lpnBom.STOCKUP_SET_QTY = 0;
                }
                else
                {
                    // Reversal adds sets back with no upper limit.
                    lpnBom.STOCKUP_SET_QTY += changeStockupBomQty;
                }
            }
        }
    }
}
