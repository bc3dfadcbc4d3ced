/*
 * Receives steel plates against an inbound receipt. The plate's length, width and thickness lot
 * attributes and a SKU factor are turned into a receiving quantity. That quantity is spread over
 * the receipt's open lines, and receiving and putaway then run under a named lock and a database
 * transaction. The sequence is: validate inputs and zone, compute the quantity, load open lines,
 * check capacity, build history rows, execute. Other methods report whether an LPN holds stock
 * when a system setting is on, and flag pick or shipping-history rows with "T" before queuing
 * batched event-log messages on a background task.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using SCM.Contract.Common.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.TransactionProcessor;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SCM.WMS7.DTO.Other;
using System.Net.Http;
using SCM.WMS7.DTO.Common;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    public partial class SolnoRenExpandService : BaseService, IAppService
    {
        public List<v_receipt_detail_list> GetDetailForLot(string receiptid, string skuid)
        {
            // Only lines still New or PartReceived can take more quantity; lines in any other
            // status are left out.
            var status = new List<int>() { ReceiptStatus.New, ReceiptStatus.PartReceived };
            return repo.GetByQuery<v_receipt_detail_list>(
              x =>
                    x.RECEIPT_ID == receiptid &&
                    x.SKU_ID == skuid &&
                    status.Contains(x.RECEIPT_STATUS_SC)
             );
        }
        /// <summary>
        /// SteelPlateReceiving calls this right after GetDetailForLot, so an empty result stops
        /// receiving before any lock or transaction is taken.
        /// </summary>
        public void CheckDetails(List<v_receipt_detail_list> details, string receiptid, string skuid)
        {
            if (details == null || !details.Any())
            {
                throw new BusinessException($"入库单{receiptid}货品{skuid}未查找到符合条件的入库明细");
            }
        }
        /// <summary>
        /// Each check fails on an empty value or an unparsable one, so the later Convert.ToDecimal
        /// calls in SteelPlateReceiving only see text that parses.
        /// </summary>
        private void CheckDecimal(LotAttributeDTO lot, sku_udf sku)
        {
            if (string.IsNullOrEmpty(lot.LOT_ATTR04) || !decimal.TryParse(lot.LOT_ATTR04, out decimal _))
            {
                throw new BusinessException($"长(批次属性04){lot.LOT_ATTR04}转化Deceimal失败");
            }
            if (string.IsNullOrEmpty(lot.LOT_ATTR05) || !decimal.TryParse(lot.LOT_ATTR05, out decimal _))
            {
                throw new BusinessException($"宽(批次属性05){lot.LOT_ATTR05}转化Deceimal失败");
            }
            if (string.IsNullOrEmpty(lot.LOT_ATTR06) || !decimal.TryParse(lot.LOT_ATTR06, out decimal _))
            {
                throw new BusinessException($"厚(批次属性06){lot.LOT_ATTR06}转化Deceimal失败");
            }
            if (string.IsNullOrEmpty(sku.SKU_UDF9) || !decimal.TryParse(sku.SKU_UDF9, out decimal _))
            {
                throw new BusinessException($"材质{sku.SKU_UDF9}转化Deceimal失败");
            }
        }
        private void CheckZone(zone zone, string loc)
        {
            if (zone == null)
            {
                throw new BusinessException($"货位{loc}未查询到储区，请检查");
            }
        }
        private void CheckReceivingQty(List<receipt_detail> details, decimal receivingqty)
        {
            if (details.Sum(x => x.EXPECTED_QTY - x.RECEIVED_QTY) < receivingqty)
            {
                throw new BusinessException($"订单{details.FirstOrDefault().RECEIPT_ID}货品{details.FirstOrDefault().SKU_ID}收货量大于订单未收货量");
            }
        }
        /// <summary>
        /// Fills lines greedily in list order and skips those with nothing outstanding; receivedQty
        /// is reduced through ref. With 8 to receive and lines open for 5 and 6, the first line
        /// gets 5 and the second gets 3, then the loop stops with receivedQty at 0.
        /// </summary>
        private List<ReceiptDetailHistoryEditDTO> GenerateRDH(List<receipt_detail> details, ref decimal receivedQty)
        {
            var rdh = new List<ReceiptDetailHistoryEditDTO>();
            var rProcessor = unity.Resolve<ReceivingProcessor>();
            foreach (var detail in details)
            {
                var canBeReceived = CommonMethod.GetDecReduce(detail.EXPECTED_QTY, detail.RECEIVED_QTY);
                if (canBeReceived <= 0)
                    continue;
                if (canBeReceived >= receivedQty)
                {
                    rdh.AddRange(rProcessor.GenerateRDH(detail, receivedQty, null, null, null));
                    receivedQty = 0;
                    break;
                }
                rdh.AddRange(rProcessor.GenerateRDH(detail, canBeReceived, null, null, null));
                receivedQty -= canBeReceived;
                if (receivedQty == 0)
                    break;
            }
            return rdh;
        }
        /// <summary>
        /// Acts only for zones whose Z_UDF1 is "Y". It gives the target LPN the next sequence
        /// number in LPN_UDF1 among the LPNs holding stock at this location.
        /// </summary>
        private void DealLpn(zone zone, string loc, string lpnid)
        {
            if (zone.Z_UDF1 == "Y")
            {
                var lpns = repo.GetByQuery<vinv_lot_loc_lpn_case>(
                            x =>
                                 x.LOC == loc &&
                                 x.INV_QTY > 0
                          );
                var lpnids = lpns.Select(x => x.LPN_ID).Distinct().ToList();
                var inflpns = repo.GetByIDs<lpn>(x => x.LPN_ID, lpnids);
                var inflpn = inflpns.FirstOrDefault(x => x.LPN_ID == lpnid);
                // Non-numeric LPN_UDF1 values are dropped by TryParse. With values "2", "5" and
                // "x" the maximum is 5, so the LPN gets "6"; with no numeric value it gets "1".
                var maxlpn = inflpns.Where(x => lpnids.Contains(x.LPN_ID) && int.TryParse(x.LPN_UDF1, out int _)).OrderByDescending(x => Convert.ToInt32(x.LPN_UDF1)).FirstOrDefault();
                inflpn.LPN_UDF1 = maxlpn == null ? "1" : (Convert.ToInt32(maxlpn.LPN_UDF1) + 1).ToString();
                repo.Update(inflpn);
            }
        }
        public void SteelPlateReceiving(string receiptid, string skuid, decimal qty, LotAttributeDTO lot, string ownerid, string loc, string lpn)
        {
            var sku = repo.GetByID<sku_udf>(ownerid, skuid);
            CheckDecimal(lot, sku);
            // Only ZONE_ID and Z_UDF1 are selected, the two fields CheckZone and DealLpn read.
            var sql = "SELECT zone.ZONE_ID,zone.Z_UDF1 FROM zone JOIN location ON zone.ZONE_ID=location.ZONE_ID WHERE location.LOC=@loc";
            var zone = repo.SqlQuery<zone>(sql, new { loc })?.FirstOrDefault();
            CheckZone(zone, loc);
            // Each dimension is divided by 100, then multiplied with the SKU factor and the piece
            // count. For example, 200, 150 and 10 with factor 7.85 and qty 3 give 2 × 1.5 × 0.1 ×
            // 7.85 × 3 = 7.065.
            decimal length = Convert.ToDecimal(lot.LOT_ATTR04) / 100;
            decimal width = Convert.ToDecimal(lot.LOT_ATTR05) / 100;
            decimal thick = Convert.ToDecimal(lot.LOT_ATTR06) / 100;
            decimal materials = Convert.ToDecimal(sku.SKU_UDF9);
            decimal receivingqty = length * width * thick * materials * qty;
            var details = GetDetailForLot(receiptid, skuid);
            CheckDetails(details, receiptid, skuid);
            // The view rows serve only to find line ids; the receipt_detail entities are loaded
            // again so the processors get the table rows.
            var lineids = details.Select(x => x.LINE_ID).Distinct().ToList();
            var dets = repo.GetByQuery<receipt_detail>(
                x => x.RECEIPT_ID == receiptid &&
                    lineids.Contains(x.LINE_ID)
             );
            // Capacity is checked before GenerateRDH, so the greedy split can always place the
            // whole quantity.
            CheckReceivingQty(dets, receivingqty);
            var rdh = GenerateRDH(dets, ref receivingqty);
            // Every history row gets the same location, LPN and lot attributes. LOT_ATTR08 keeps
            // the piece count as text, while the row quantities hold the computed amount.
            rdh.ForEach(item =>
            {
                item.LOC = loc;
                item.LPN_ID = lpn;
                item.LOT_ATTR03 = lot.LOT_ATTR03;
                item.LOT_ATTR04 = lot.LOT_ATTR04;
                item.LOT_ATTR05 = lot.LOT_ATTR05;
                item.LOT_ATTR06 = lot.LOT_ATTR06;
                item.LOT_ATTR08 = qty.ToString();
            });
            // Lock keys are each receipt id with the line ids actually touched by the generated
            // rows.
            var actions = rdh.GroupBy(x => x.RECEIPT_ID).Select(x => new OrderDetailAction { OrderId = x.Key, LineIds = x.Select(n => n.RECEIPT_LINE_ID).ToList() }).ToList();
            using (var mutex = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Receiving", actions))
            {
                mutex.SetWhId(CommonMethod.GetWhGid(unity));
                // The lock is held until the using block disposes it, which covers the whole
                // transaction.
                mutex.Lock();
                var trans = unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
                var pProcessor = unity.Resolve<PutawayProcessor>();
                var rProcessor = unity.Resolve<ReceivingProcessor>();
                try
                {
                    // The order matters: receiving runs first, putaway is built from the receiving
                    // processor's Data, then LPN numbering, and only then the unit-of-work commit
                    // and the transaction commit.
                    rProcessor.SetIsAutoCommit(true);
                    rProcessor.SetProcessData(rdh);
                    rProcessor.Exceute(receiptid);
                    pProcessor.SetProcessData(receiptid, false);
                    pProcessor.CreatePutaway(rProcessor.Data);
                    DealLpn(zone, loc, lpn);
                    unitofWork.Commit(true);
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // A failure during rollback is only logged, so the caller still receives the
                    // original error message.
                    try
                    {
                        unitofWork.Reset();
                        trans.Rollback();
                    }
                    catch (Exception e)
                    {
                        LogEx.LogDebug(e.Message);
                    }
                    throw new BusinessException(ex.Message);
                }
                finally
                {
                    trans?.Dispose();
                }
            }
        }
        /// <summary>
        /// Returns "Y" only when the setting is on and the owner/SKU/LPN has no positive inventory;
        /// a disabled setting always yields "N".
        /// </summary>
        public string CheckLpnInventory(string ownerid, string skuid, string lpn)
        {
            var switchResult = CacheSysSetting.IsSettingSwitchOn(unity, "SYS-Solnoren-10018", null);
            if (switchResult)
            {
                var invs = repo.GetQueryableByQuery<vinv_lot_loc_lpn_case>(
                            x =>
                            x.OWNER_ID == ownerid &&
                            x.SKU_ID == skuid &&
                            x.LPN_ID == lpn &&
                            x.INV_QTY > 0
                            )
                            .Sum(x => x.INV_QTY);
                if (invs <= 0)
                {
                    return "Y";
                }
            }
            return "N";
        }
        private void SendMessage(string orderid, List<string> keyids, string Name)
        {
            // This local shadows the field and reads the current work context, since the method
            // runs inside a background task.
            var unity = QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>();
            var userinfo = Utility.GetLoginUser();
            var sessionid = Utility.GetUserSessionID();
            var whid = CommonMethod.GetWhGid(unity);
            int pgnum = 1000;
            // Splits ids into pages of 1000, one event-log entry per page. For example, 2500 ids
            // give 3 pages of 1000, 1000 and 500.
            var tp = (keyids.Count / pgnum) + 1;
            for (int i = 1; i <= tp; i++)
            {
                var oids = keyids.Skip((i - 1) * pgnum).Take(pgnum).ToList();
                MessageTool.SaveEventLog("WMS", Name, JsonEx.JsonConvert.JsonSerializer(new { ID = orderid, PICK_IDS = string.Join(",", oids), WH_ID = whid }), userinfo, sessionid, null, null, whid, orderid, CommonMethod.GetWh(unity), false);
            }
        }
        public void ModifyPickInfoAndSendMessage(string orderid, List<string> Pickids)
        {
            // Only picks whose PICK_UDF10 is still empty are flagged "T". The message still
            // carries every id passed in.
            foreach (var item in repo.GetQueryableByQuery<shipping_pick_detail>(x => Pickids.Contains(x.PICK_ID) && string.IsNullOrEmpty(x.PICK_UDF10), false))
            {
                item.PICK_UDF10 = "T";
            }
            // Flags are saved before the background task starts, so the message is queued only
            // after the commit succeeds.
            unitofWork.Commit(true);
            new TaskContextWithWh(unity).RunAsync(taskUnity =>
            {
                SendMessage(orderid, Pickids, "cydevia-出货提交");
            });
        }
        public void ModifyShippingInfoAndSendMessage(string orderid)
        {
            // Only this order's history rows with an empty SDH_UDF10 are flagged, and their ids
            // become the message payload.
            var list = repo.GetQueryableByQuery<shipping_detail_history>(x => x.SHIPPING_ORDER_ID == orderid && string.IsNullOrEmpty(x.SDH_UDF10), false);
            foreach (var item in list)
            {
                item.SDH_UDF10 = "T";
            }
            var ShippingIds = list.Select(x => x.SHIPPING_HISTORY_ID).ToList();
            // Commits before queuing the message, as in ModifyPickInfoAndSendMessage.
            unitofWork.Commit(true);
            new TaskContextWithWh(unity).RunAsync(taskUnity =>
            {
                SendMessage(orderid, ShippingIds, "cydevia-托盘发货");
            });
        }
    }
}
