/*
 * Handles shortage reporting for staging-area stock-up records and the printing of pick lists and
 * stock-up lists. ReportLack finds the wave of the first given order and closes every open
 * stock-up line in that wave for one location and SKU. It caps each line's quantity at what was
 * already picked and then commits. Each print search splits the requested order ids into those
 * with unprinted detail rows (flag null, empty or "N") and those without, and returns the matching
 * rows. The matching update method sets that flag to "Y" and commits, so later searches skip those
 * rows.
 */
using SCM.WMS7.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO.Interface;
using SCM.WMS7.DTO.Enum;
using System.Transactions;
using SCM.WMS7.Service.LockManage;
using SCM.WMS7.DTO.Domain;
using SCM.WMS7.Common;
using SCM.WMS7.DTO.UserSession;
using Quantum.FrameWorkCore.CommonModels;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class IxrolixService
    {
        /// <summary>
        /// 备货区缺货报告（报缺）
        /// </summary>
        public void ReportLack(List<string> orderIds, string loc, string skuId)
        {
            // The order list, location and SKU are all required, and each missing one raises its
            // own business exception before any query runs.
            if (orderIds == null || !orderIds.Any())
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("订单信息不能为空");
            }

            if (string.IsNullOrEmpty(loc))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("货位不能为空");
            }

            if (string.IsNullOrEmpty(skuId))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("货品不能为空");
            }

            // Only the first order id is used, and only to find the wave, so the other ids do not
            // narrow the search; every order in that wave is scanned below.
            var orderId = orderIds.First();

            var waveId = _repo.GetQueryableByQuery<shipping_order>(n => n.SHIPPING_ORDER_ID == orderId, false)
                .Select(n => n.WAVE_ID)
                .FirstOrDefault();

            // Raised both when the order is not found and when it has no wave.
            if (string.IsNullOrEmpty(waveId))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("没有波次信息");
            }

            var allOrderIds = _repo.GetQueryableByQuery<wave_detail>(n => n.WAVE_ID == waveId, false)
                .Select(n => n.SHIPPING_ORDER_ID).ToList();

            // A line qualifies only while its status is generated or pickingNotComplete and some
            // quantity is still outstanding; for example, STOCKUP_QTY 10 with PICKED_QTY 6 leaves
            // 4, so that line is included.
            var stockupDatas = _repo
                .GetByQuery<shipping_stockup_detail>(q => allOrderIds.Contains(q.SHIPPING_ORDER_ID)
                    && q.LOC == loc && q.SKU_ID == skuId && new int[] { (int)StockupStatus.generated, (int)StockupStatus.pickingNotComplete }.Contains(q.STOCKUP_STATUS_SC)
                    && q.STOCKUP_QTY - q.PICKED_QTY > 0, true);

            if (!stockupDatas.Any())
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("没有需要报缺的备货记录");
            }

            // The owner is taken from the first matching record.
            var ownerid = stockupDatas.First().OWNER_ID;
            var skuIds = stockupDatas.Select(s => s.SKU_ID).Distinct().ToList();


            var ownerData = _repo.GetByID<owner>(ownerid);

            var skuData = _repo.Get<sku>(q => q.OWNER_ID == ownerid && q.SKU_ID == skuId);


            // With 10 requested and 6 picked, STOCKUP_QTY becomes 6, so nothing is outstanding and
            // the line leaves the query above; calling again for the same location and SKU then
            // throws "no records".
            stockupDatas.ForEach((d) =>
            {
                d.STOCKUP_QTY = d.PICKED_QTY;
                d.STOCKUP_STATUS_SC = (int)StockupStatus.pickingCompleteButLack;
                _repo.Update(d);
            });

            // All lines are saved in a single commit after the loop.
            _unitofWork.Commit(true);

            var task = new Quantum.FrameWorkCore.CommonModels.TaskContext();
            var user = UserContext.GetLoginUser();
            var ssid = UserContext.GetUserSessionID();

            new ScopedTask(() =>
            {


            }).Start();

        }

        public Tuple<List<string>, List<string>, List<shipping_pick_detail>> JHQDPrintSearch(List<string> shippingOrderIds)
        {
            // Pick rows count as unprinted when PICK_UDF1 is null, empty or "N", and rows of
            // canceled orders are excluded.
            var pickDetailList = _repo.GetByQuery<shipping_pick_detail>(x => shippingOrderIds.Contains(x.SHIPPING_ORDER_ID) && (x.PICK_UDF1 == null || x.PICK_UDF1 == "" || x.PICK_UDF1 == "N") && x.ORDER_STATUS_SC != OrderStatus.Canceled, true);

            if (pickDetailList == null || !pickDetailList.Any())
            {
                // When nothing matches, every input id is reported as missing and the detail list
                // is null rather than empty.
                return new Tuple<List<string>, List<string>, List<shipping_pick_detail>>(new List<string>(), shippingOrderIds, null);
            }

            // The rows are grouped per order so the loop below can return ids and rows in the
            // input order.
            var picksByShippingOrderId = pickDetailList.GroupBy(p => p.SHIPPING_ORDER_ID).ToDictionary(k => k.Key, v => v.ToList());

            var notExitOrderIds = new List<string>();
            var existsOrderIds = new List<string>();
            var existsPickDetailList = new List<shipping_pick_detail>();
            // An id repeated in the input is listed twice, and its rows are appended twice.
            foreach (var shippingOrderId in shippingOrderIds)
            {
                if (!picksByShippingOrderId.Keys.Contains(shippingOrderId))
                {
                    notExitOrderIds.Add(shippingOrderId);
                    continue;
                }
                existsOrderIds.Add(shippingOrderId);
                existsPickDetailList.AddRange(picksByShippingOrderId[shippingOrderId]);
            }

            return new Tuple<List<string>, List<string>, List<shipping_pick_detail>>(existsOrderIds, notExitOrderIds, existsPickDetailList);
        }

        public void JHQDPrintUpdate(List<shipping_pick_detail> pickDetailList)
        {
            if (pickDetailList == null || !pickDetailList.Any())
            {
                // An empty or null list returns without committing.
                return;
            }

            foreach (var pickDetail in pickDetailList)
            {
                // Setting the flag to "Y" keeps these rows out of later print searches.
                pickDetail.PICK_UDF1 = "Y";
                _repo.Update(pickDetail);
            }

            _unitofWork.Commit(true);
        }

        public Tuple<List<string>, List<string>, List<shipping_stockup_detail>> BHQDPrintSearch(List<string> shippingOrderIds)
        {
            // Same split as the pick search, but here the flag is SSD_UDF5 and canceled orders are
            // not filtered out.
            var stockupDetailList = _repo.GetByQuery<shipping_stockup_detail>(x => shippingOrderIds.Contains(x.SHIPPING_ORDER_ID) && (x.SSD_UDF5 == null || x.SSD_UDF5 == "" || x.SSD_UDF5 == "N"), true);

            if (stockupDetailList == null || !stockupDetailList.Any())
            {
                // As with the pick search, the detail list is null when nothing matches.
                return new Tuple<List<string>, List<string>, List<shipping_stockup_detail>>(new List<string>(), shippingOrderIds, null);
            }

            var stockupsByShippingOrderId = stockupDetailList.GroupBy(p => p.SHIPPING_ORDER_ID).ToDictionary(k => k.Key, v => v.ToList());

            var notExitOrderIds = new List<string>();
            var existsOrderIds = new List<string>();
            var existsStockupDetailList = new List<shipping_stockup_detail>();
            // Ids without unprinted stock-up rows go to the second list, and the others go to the
            // first list with their rows.
            foreach (var shippingOrderId in shippingOrderIds)
            {
                if (!stockupsByShippingOrderId.Keys.Contains(shippingOrderId))
                {
                    notExitOrderIds.Add(shippingOrderId);
                    continue;
                }
                existsOrderIds.Add(shippingOrderId);
                existsStockupDetailList.AddRange(stockupsByShippingOrderId[shippingOrderId]);
            }

            return new Tuple<List<string>, List<string>, List<shipping_stockup_detail>>(existsOrderIds, notExitOrderIds, existsStockupDetailList);
        }

        public void BHQDPrintUpdate(List<shipping_stockup_detail> pickDetailList)
        {
            // An empty or null list returns without committing.
            if (pickDetailList == null || !pickDetailList.Any())
            {
                return;
            }

            foreach (var pickDetail in pickDetailList)
            {
                // The parameter holds stock-up rows, and setting SSD_UDF5 to "Y" removes them from
                // later stock-up print searches.
                pickDetail.SSD_UDF5 = "Y";
                _repo.Update(pickDetail);
            }

            _unitofWork.Commit(true);
        }
    }
}
