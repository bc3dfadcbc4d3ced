/*
 * Sets one shipping order detail line's order, original and stockup quantities to a picked
 * quantity, mirrors that stockup quantity onto the matching stockup detail, and recomputes the
 * parent order's totals. All changes go through the passed repository and are committed together
 * through the unit of work; any failure is rethrown as a BusinessException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {

        /// <summary>
        /// 更新叫料单明细物料数量
        /// 如果数量变为0， 数量状态 未作业，否则为全部备料或部分备料
        /// </summary>
        private void UpdatePalletSkuShippingOrderDetail(CrudRepositoryBase _repo, string orderIds, decimal lineId, string skuId, decimal pickQty)
        {
            try
            {
                var sod = _repo.Get<SCM.WMS7.Model.Models.shipping_order_detail>(s => s.SHIPPING_ORDER_ID == orderIds && s.LINE_ID == lineId && s.SKU_ID == skuId);

                // With no matching detail line nothing is updated or committed.
                if (sod != null)
                {
                    sod.ORDER_QTY = pickQty;
                    sod.ORIGINAL_QTY = pickQty;
                    sod.STOCKUP_QTY = pickQty;
                    // All three quantities now equal pickQty, so 0 gives New and any other value,
                    // e.g. 5 >= 5, gives Stockup.
                    sod.STOCKUP_STATUS_SC = sod.STOCKUP_QTY == 0m ? OrderStockupStatus.New : (sod.STOCKUP_QTY >= sod.ORDER_QTY ? OrderStockupStatus.Stockup : OrderStockupStatus.PartStockup);
                    _repo.Update(sod);

                    var susd = _repo.Get<SCM.WMS7.Model.Models.shipping_stockup_detail>(s => s.SHIPPING_ORDER_ID == orderIds && s.SKU_ID == skuId);
                    susd.STOCKUP_QTY = pickQty;
                    _repo.Update(susd);

                    //更新叫料单总数量
                    var orderLine = _repo.GetByQuery<SCM.WMS7.Model.Models.shipping_order_detail>(s => s.SHIPPING_ORDER_ID == orderIds && !(s.LINE_ID == lineId && s.SKU_ID == skuId)).Select(x => new { x.ORDER_QTY, x.STOCKUP_QTY }).ToList();

                    // The query excludes the current line and its new values are added afterwards,
                    // so the totals use pickQty whatever the query returns for the pending row.
                    // Example: other lines ordering 10 and 4, with pickQty 5, give 19.
                    decimal totalOrderQty = 0;
                    decimal totalStockupQty = 0;
                    if (orderLine.Count > 0)
                    {
                        // Null quantities on other lines count as zero.
                        totalOrderQty = orderLine.Sum(x => x.ORDER_QTY.HasValue ? x.ORDER_QTY.Value : 0);
                        totalStockupQty = orderLine.Sum(x => x.STOCKUP_QTY.HasValue ? x.STOCKUP_QTY.Value : 0);
                    }
                    totalOrderQty += sod.ORDER_QTY.Value;
                    totalStockupQty += sod.STOCKUP_QTY.Value;

                    var so = _repo.GetByID<SCM.WMS7.Model.Models.shipping_order>(orderIds);
                    so.TOTAL_ORDER_QTY = totalOrderQty;
                    // The original total is kept equal to the recomputed order total.
                    so.TOTAL_ORIGINAL_QTY = so.TOTAL_ORDER_QTY;
                    so.TOTAL_STOCKUP_QTY = totalStockupQty;
                    _repo.Update(so);

                    // Commit runs only after all three tables are updated, so the changes are
                    // saved together.
                    unity.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>()
                       .Commit(true);
                }
            }
            catch (Exception ex)
            {
                // The original message is formatted into the localized resource text.
                throw new BusinessException(string.Format(C.R("WebApi2ndService_000031"), ex.Message.ToString()));
            }
        }
    }
}
