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
        /// 按库位排序备料明细
        /// </summary>
        private List<SCM.WMS7.DTO.Query.ShippingStockupDetailQueryDTO> SortShippingStockupDetailLoc(List<SCM.WMS7.DTO.Query.ShippingStockupDetailQueryDTO> stockupDetails, string nextLoc, string nextSkuId)
        {
            //安装LOC正序排列
            stockupDetails = stockupDetails.OrderBy(n => n.PK_LOGICAL_LOC).ThenBy(n => n.LOC).ThenBy(t => t.SKU_ID).ToList();
            List<SCM.WMS7.DTO.Query.ShippingStockupDetailQueryDTO> newSequenceStockupDetails = new List<SCM.WMS7.DTO.Query.ShippingStockupDetailQueryDTO>();

            if (!string.IsNullOrEmpty(nextLoc))
            {
                int nextLocSequenceInex = 0;
                List<string> nextLocSequence = new List<string>();

                // 是成品
                if (!string.IsNullOrEmpty(nextSkuId))
                {
                    // Compared with SDSTOCK_DETAIL_KEY, so this matches only when that key has the
                    // same loc|^|sku form.
                    string nextKey = nextLoc + "|^|" + nextSkuId;
                    // Distinct keeps the first occurrence of each key, so the sorted order
                    // survives, and no detail is added twice below.
                    nextLocSequence = stockupDetails.Select(s => s.SDSTOCK_DETAIL_KEY).Distinct().ToList();
                    nextLocSequenceInex = nextLocSequence.FindIndex(n => n == nextKey);
                }
                else
                {
                    nextLocSequence = stockupDetails.Select(s => s.LOC).Distinct().ToList();
                    nextLocSequenceInex = nextLocSequence.FindIndex(n => n == nextLoc);
                }

                if (nextLocSequenceInex >= 0)
                {
                    // Rotate so picking resumes just after the match. Example: [A,B,C,D] with
                    // match B at index 1 gives [C,D,A,B]. If there is no match (-1), the sorted
                    // order is kept.
                    nextLocSequenceInex = nextLocSequenceInex + 1;
                    List<string> newSequence = new List<string>();
                    newSequence.AddRange(nextLocSequence.Skip(nextLocSequenceInex));
                    newSequence.AddRange(nextLocSequence.Take(nextLocSequenceInex));
                    nextLocSequence = newSequence;
                }

                // Details are regrouped by key or LOC in the rotated order; rows within a group
                // keep their sorted order.
                foreach (var locid in nextLocSequence)
                {
                    if (!string.IsNullOrEmpty(nextSkuId))
                    {
                        newSequenceStockupDetails.AddRange(stockupDetails.Where(s => s.SDSTOCK_DETAIL_KEY == locid));
                    }
                    else
                    {
                        newSequenceStockupDetails.AddRange(stockupDetails.Where(s => s.LOC == locid));
                    }
                }
            }
            else
            {
                // With no resume location, the plain sorted order is returned.
                newSequenceStockupDetails.AddRange(stockupDetails);
            }

            return newSequenceStockupDetails;
        }

        /// <summary>
        /// 更新叫料单明细物料数量
        /// 如果数量变为0， 数量状态 未作业，否则为全部备料或部分备料
        /// </summary>
        private void UpdatePalletSkuShippingOrderDetail(CrudRepositoryBase _repo, string orderIds, decimal lineId, string skuId, decimal pickQty)
        {
            try
            {
                var sod = _repo.Get<SCM.WMS7.Model.Models.shipping_order_detail>(s => s.SHIPPING_ORDER_ID == orderIds && s.LINE_ID == lineId && s.SKU_ID == skuId);

                // If no line matches order, line and SKU, nothing is changed or committed.
                if (sod != null)
                {
                    sod.ORDER_QTY = pickQty;
                    sod.ORIGINAL_QTY = pickQty;
                    sod.STOCKUP_QTY = pickQty;
                    // Zero resets the line to New; otherwise the status follows STOCKUP_QTY
                    // against ORDER_QTY.
                    sod.STOCKUP_STATUS_SC = sod.STOCKUP_QTY == 0m ? (int)OrderStockupStatus.New : (sod.STOCKUP_QTY >= sod.ORDER_QTY ? (int)OrderStockupStatus.Stockup : (int)OrderStockupStatus.PartStockup);
                    _repo.Update(sod);

                    var susd = _repo.Get<SCM.WMS7.Model.Models.shipping_stockup_detail>(s => s.SHIPPING_ORDER_ID == orderIds && s.SKU_ID == skuId);
                    susd.STOCKUP_QTY = pickQty;
                    _repo.Update(susd);

                    //更新叫料单总数量
                    var orderLine = _repo.GetByQuery<SCM.WMS7.Model.Models.shipping_order_detail>(s => s.SHIPPING_ORDER_ID == orderIds).Select(x => new { x.ORDER_QTY, x.STOCKUP_QTY }).ToList();

                    decimal totalOrderQty = 0;
                    decimal totalStockupQty = 0;
                    if (orderLine.Count > 0)
                    {
                        // Null quantities count as zero.
                        totalOrderQty = orderLine.Sum(x => x.ORDER_QTY.HasValue ? x.ORDER_QTY.Value : 0);
                        totalStockupQty = orderLine.Sum(x => x.STOCKUP_QTY.HasValue ? x.STOCKUP_QTY.Value : 0);
                    }
                    totalOrderQty += sod.ORDER_QTY.Value;

                    var so = _repo.GetByID<SCM.WMS7.Model.Models.shipping_order>(orderIds);
                    so.TOTAL_ORDER_QTY = totalOrderQty;
                    so.TOTAL_ORIGINAL_QTY = so.TOTAL_ORDER_QTY;
                    so.TOTAL_STOCKUP_QTY = totalStockupQty;
                    _repo.Update(so);

                    // Commit runs only after the line, stock-up detail and order header are all
                    // updated.
                    unity.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>()
                       .Commit(true);
                }
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a BusinessException carrying only the original
                // message.
                throw new BusinessException(string.Format(C.R("WebApi2ndService_000031"), ex.Message.ToString()));
            }
        }
    }
}
