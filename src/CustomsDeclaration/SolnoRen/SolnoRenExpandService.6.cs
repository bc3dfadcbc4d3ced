/*
 * Builds and allocates an inventory move for the part of a pallet that exceeds its stock-up
 * quantity, and receives steel plate with a quantity derived from lot dimensions and the SKU's
 * material value. It also marks pick and shipping records with a "T" flag and logs them as events
 * in batches on a background task. It answers whether an LPN is empty, when a system setting is
 * on. The move and receiving paths each run in one database transaction: unitofWork is committed
 * first, then the transaction. On failure both paths reset unitofWork, roll back, and rethrow. A
 * rollback error is only logged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using ReceivingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ReceivingProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
   
    public partial class SolnoRenExpandService : BaseService, IAppService
    {
        /// <summary>
        /// Moves whatever is left on the pallet after stock-up to the location held in SO_UDF2 of
        /// the shipping order, then allocates the move. Example: a pallet holds SKU A 100 and SKU B
        /// 20, and A has 70 stocked up. The move gets A 30 and B 20. If the pallet holds only A 70,
        /// no detail is kept and nothing is created.
        /// </summary>
        public void CreateInvMoveAndAllocated(string Taskid)
        {
            // Uses the newest detail of the task by CREATED_DATE, because a task can have several
            // detail rows.
            var des = repo.GetByQuery<device_interactive_task_detail>(x => x.DEVICE_INTERACTIVE_TASK_ID == Taskid, true).OrderByDescending(x => x.CREATED_DATE).FirstOrDefault();
            if (des == null)
            {
                throw new Exception($"任务id {Taskid} 没有查找到任务明细");
            }

            var orderid = des.ORDER_ID;
            var lpn = des.LPN_ID;
            var lineid = des.DETAIL_LINE_ID;
            //出库单和备货明细
            var so = repo.GetByID<shipping_order>(orderid);
            var SoUdf = repo.GetByID<shipping_udf>(orderid);
            var stockUpStatus = new List<int>() {
                OrderStockupStatus.New,
                OrderStockupStatus.PartStockup
            };
            // Looks first for open stock-up rows (New or PartStockup) matching order, line and
            // pallet. If none match, it falls back to any open row on the same order line,
            // whatever the pallet.
            List<shipping_stockup_detail> stockUpDetails = repo.GetByQuery<shipping_stockup_detail>(x => x.SHIPPING_ORDER_ID == orderid && x.LINE_ID == lineid && x.LPN_ID == lpn && stockUpStatus.Contains(x.STOCKUP_STATUS_SC), true);
            if (stockUpDetails == null || !stockUpDetails.Any())
            {
                stockUpDetails = repo.GetByQuery<shipping_stockup_detail>(x => x.SHIPPING_ORDER_ID == orderid && x.LINE_ID == lineid && stockUpStatus.Contains(x.STOCKUP_STATUS_SC), true);
            }
            if (stockUpDetails == null || !stockUpDetails.Any())
            {
                throw new Exception($"任务id {Taskid} 没有查找到备货明细");
            }
         
            var fromLoc = stockUpDetails.FirstOrDefault().LOC;
            var stockUpQty = stockUpDetails.Sum(x => x.STOCKUP_QTY); //明细里的备货量
            var skus = stockUpDetails.Select(x => x.SKU_ID).Distinct().ToList();
            // The subtraction further down assumes one stocked SKU and one source location, so
            // both are enforced here.
            if (skus.Count > 1)
            {
                throw new Exception($"出库单id {orderid} 托盘 {lpn} 上备货了多个物料");
            }
            if (stockUpDetails.Any(x => x.LOC != fromLoc))
            {
                throw new Exception($"任务id {Taskid} 托盘{lpn}备货明细在多个货位上");
            }
            var skuid = skus.FirstOrDefault();
            //库存和SKU
            var invs = repo.GetByQuery<vinv_lot_loc_lpn_case>(x => x.LPN_ID == lpn, true);
            // Every inventory row on the pallet must be fully available (AVAILABLE_QTY equal to
            // INV_QTY). Otherwise a move of the full remainder could take stock already held
            // elsewhere.
            if (invs.Any(n => n.AVAILABLE_QTY != n.INV_QTY))
            {
                throw new Exception($"任务id {Taskid} 托盘{lpn}库存被占用");
            }
            var invQty = invs.Sum(n => n.INV_QTY);
            if (invQty < stockUpQty)
            {
                throw new Exception($"任务id {Taskid} 托盘{lpn}库存量[{invQty}]小于备货量[{stockUpQty}]");
            }
            // The first row is compared here and all rows just below, so the pallet's inventory
            // must sit on the stock-up location.
            if (invs.First().LOC != fromLoc)
            {
                throw new Exception($"托盘{lpn}备货货位和库存不在同一个货位上");
            }
            if (invs.Any(x => x.LOC != fromLoc))
            {
                throw new Exception($"托盘{lpn}库存在多个货位上");
            }

            var ga = invs.GroupBy(x => x.SKU_ID);
            InvMoveEditDTO moveDTO = new InvMoveEditDTO
            {
                OWNER_ID = so.OWNER_ID,
                SKU_OWNER_ID = so.OWNER_ID,
                MOVE_TYPE_SC = "CTK001",
                MOVE_REASON_SC = "MR03", //移动原因
                EXTERNAL_MOVE_ID = so.SHIPPING_ORDER_ID,
                MOVE_MODE_SC = "OrderMove",
                MOVE_UDF10 = so.SHIPPING_ORDER_ID,
                DETAILS = new List<InvMoveDetailEditDTO>()
            };
            // One move detail per SKU on the pallet. Only the stocked SKU has the stock-up total
            // subtracted. Other SKUs move in full.
            foreach (var g in ga)
            {
                InvMoveDetailEditDTO detailDTO = new InvMoveDetailEditDTO();
                var lst = g.ToList();
                detailDTO.OWNER_ID = so.OWNER_ID;
                detailDTO.LOC = fromLoc;
                detailDTO.TO_LOC = SoUdf.SO_UDF2; //分派区货位（10-S-210717-170）
                detailDTO.SKU_ID = g.Key;
                detailDTO.SKU_NAME = g.FirstOrDefault().SKU_NAME;
                detailDTO.SKU_OWNER_ID = so.OWNER_ID;
                detailDTO.MOVE_QTY = lst.Sum(x => x.INV_QTY);
                if (skuid == g.Key)
                {
                    detailDTO.MOVE_QTY -= stockUpQty;
                }
                // A zero result means the stocked SKU is entirely consumed by stock-up, so it is
                // left out of the move.
                if (detailDTO.MOVE_QTY > 0)
                {
                    moveDTO.DETAILS.Add(detailDTO);//放单个货品在一个货位中的数量
                }
            }
            //如果没有明细，按退库就不创建了，后面直接分派上架
            if (!moveDTO.DETAILS.Any())
            {
                return;
            }

            var svc = unity.Resolve<InvMoveService>();

            using (var db = unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    // The order matters: data is set before details are built, details are added,
                    // then allocation runs, and finally the status becomes Allocated.
                    svc.SetData(moveDTO, true);
                    var InvMods = svc.BuildDetails(moveDTO.DETAILS);
                    //退库明细
                    var a = svc.AddDetails(InvMods);
                    // AddDetails returns a list of errors. Only the first message is raised, and
                    // it aborts the transaction.
                    if (a.Any())
                    {
                        throw new Exception(a.First().ERROR_MSG ?? "");
                    }
                    //退库分派
                    svc.AddAllocateDetails();
                    //退库状态变为分派（包括多个明细）
                    svc.UpdateOrderStatus(InvMoveStatus.Allocated);

                    unitofWork.Commit(true);
                    db.Commit();
                }
                catch (Exception)
                {
                    try
                    {
                        unitofWork.Reset();
                        db.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        LogEx.LogDebug(ex2.Message);
                    }
                    // Rethrows the original exception, not any rollback failure, so the caller
                    // sees the real cause.
                    throw;
                }
            }


        }
        #region

        /// <summary>
        /// 检查入库单的搜索参数
        /// </summary>
        /// <param name="search"></param>
        private void CheckSearchParam(SearchParameters search)
        {
            // Rejects a null parameter, a null model, or an empty condition list alike.
            if (search == null || search.QueryModel == null || search.QueryModel.Items == null || !search.QueryModel.Items.Any())
            {
                throw new BusinessException("查询参数不能为空");
            }
        }

        /// <summary>
        /// 回单验证：
        /// </summary>
        /// <param name="receiptSingDatas"></param>
        private void CheckReceiptSignData(List<CreateReceiptSignApiDTO> receiptSingDatas)
        {
            if (receiptSingDatas == null || !receiptSingDatas.Any())
            {
                throw new BusinessException("回单签收:参数不能为空");
            }
        }

        /// <summary>
        /// 回单验证：验证回单的一些参数
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="receiptHistoryGuids"></param>
        private void CheckReceiptSignData(string receiptId, List<string> receiptHistoryGuids)
        {
            // Needs both a non-blank receipt id and at least one history guid.
            if (string.IsNullOrWhiteSpace(receiptId) || receiptHistoryGuids == null || !receiptHistoryGuids.Any())
            {
                throw new BusinessException("回单签收:参数不能为空");
            }
        }

        /// <summary>
        /// 获取入库单明细
        /// </summary>
        /// <param name="receiptid"></param>
        /// <param name="skuid"></param>
        /// <returns></returns>
        public List<v_receipt_detail_list> GetDetailForLot(string receiptid, string skuid)
        {
            // Only lines still open (New or PartReceived) can take more quantity.
            var status = new List<int>() { ReceiptStatus.New, ReceiptStatus.PartReceived };
            return repo.GetByQuery<v_receipt_detail_list>(
                x => x.RECEIPT_ID == receiptid && x.SKU_ID == skuid && status.Contains(x.RECEIPT_STATUS_SC),
                true,
                true
            );
        }

        /// <summary>
        /// 检查入库单明细
        /// </summary>
        /// <param name="details"></param>
        public void CheckDetails(List<v_receipt_detail_list> details, string receiptid, string skuid)
        {
            if (details == null || !details.Any())
            {
                throw new BusinessException($"入库单" + receiptid + "货品" +skuid + "未查找到符合条件的入库明细");
            }
        }
        /// <summary>
        /// 检查长宽厚和材质能否转化为decimal
        /// </summary>
        /// <param name="lot"></param>
        /// <param name="sku"></param>
        private void CheckDecimal(LotAttributeDTO lot, sku_udf sku)
        {
            // Validates before SteelPlateReceiving converts these fields, so later
            // Convert.ToDecimal calls get parseable input. Null or empty values are rejected
            // explicitly.
            decimal length;
            if (string.IsNullOrEmpty(lot.LOT_ATTR04) || !decimal.TryParse(lot.LOT_ATTR04, out length))
            {
                throw new BusinessException($"长(批次属性04){lot.LOT_ATTR04}转化Deceimal失败");
            }
            decimal weidth;
            if (string.IsNullOrEmpty(lot.LOT_ATTR05) || !decimal.TryParse(lot.LOT_ATTR05, out weidth))
            {
                throw new BusinessException($"宽(批次属性05){lot.LOT_ATTR05}转化Deceimal失败");
            }
            decimal high;
            if (string.IsNullOrEmpty(lot.LOT_ATTR06) || !decimal.TryParse(lot.LOT_ATTR06, out high))
            {
                throw new BusinessException($"厚(批次属性06){lot.LOT_ATTR06}转化Deceimal失败");
            }
            decimal meterial;
            if (string.IsNullOrEmpty(sku.SKU_UDF9) || !decimal.TryParse(sku.SKU_UDF9, out meterial))
            {
                throw new BusinessException($"材质{sku.SKU_UDF9}转化Deceimal失败");
            }
        }
        /// <summary>
        /// 检查储区不为空
        /// </summary>
        /// <param name="zone"></param>
        /// <param name="loc"></param>
        private void CheckZone(zone zone, string loc)
        {
            // SteelPlateReceiving needs the zone later for DealLpn, so a location without a zone
            // stops receiving early.
            if (zone == null)
            {
                throw new BusinessException($"货位" + loc + "未查询到储区，请检查");
            }
        }
        /// <summary>
        /// 检查入库单明细是否正确...
        /// </summary>
        /// <param name="details">入库单明细</param>
        /// <param name="receivingqty">本次收货的数量</param>
        private void CheckReceivingQty(List<receipt_detail> details, decimal receivingqty)
        {
            // Compares the total open quantity over all lines with the amount to receive. Example:
            // lines with expected 10 and received 4, and expected 5 and received 0, give 6 + 5 =
            // 11 open. Receiving 12 throws; receiving 11 passes.
            var flag = details.Sum(x => x.EXPECTED_QTY - x.RECEIVED_QTY) < receivingqty;
            if (flag)
            {
                throw new BusinessException($"订单" + details.FirstOrDefault().RECEIPT_ID + "货品"+ details.FirstOrDefault().SKU_ID + "收货量大于订单未收货量");
            }
        }
        /// <summary>
        /// Reads the work context and the login data when it runs, because it is called inside a
        /// background task.
        /// </summary>
        private void SendMessage(string orderid,List<string> keyids,string Name)
        {
            var unity = QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>();
            var loginUser = Common.Utility.GetLoginUser();
            var sessonid = Common.Utility.GetUserSessionID();
            var BizLocId = Common.CommonMethod.GetWhGid(unity);
            var batchCount = 1000;
            // Splits the keys into groups of at most 1000, one event log per group. Example: 2500
            // keys give 2500/1000+1 = 3 batches of 1000, 1000 and 500.
            var batchTotal = keyids.Count / batchCount + 1;
            for (int i = 1; i <= batchTotal; i++)
            {
                var subKeys = keyids.Skip((i - 1) * batchCount).Take(batchCount).ToList();
                var jsonob = new {
                    SHIPPING_ORDER_ID = orderid,
                    KEYIDS = string.Join(",",subKeys),
                    BizLocID = BizLocId
                };
                MessageTool.SaveEventLog("WMS", Name, jsonob.JsonSerializer(), loginUser, sessonid, null, null, BizLocId, orderid, CommonMethod.GetWh(unity), false, false);
            }
        }
        public void ModifyPickInfoAndSendMessage(string orderid, List<string> Pickids)
        {
            // Only rows whose PICK_UDF10 is still empty are flagged, but the event is sent for the
            // full Pickids list passed in.
            var records = repo.GetQueryableByQuery<shipping_pick_detail>(x => 
            Pickids.Contains(x.PICK_ID)&&string.IsNullOrEmpty(x.PICK_UDF10),false
            );
            foreach (var item in records)
            {
                item.PICK_UDF10 = "T";
            }
            // Commits the flags before starting the background task, so the flags are saved before
            // the event is logged.
            unitofWork.Commit(true);
            TaskContextExtensions.RunAsync(new TaskContextWithWh(unity), taskUnity =>
            {
                SendMessage(orderid,Pickids, "中联-出货提交");
            });
        }

        public void ModifyShippingInfoAndSendMessage(string orderid)
        {
            // Same flagging as for picks, but keyed by shipping order. Only the history ids from
            // the unflagged query are sent.
            var records = repo.GetQueryableByQuery<shipping_detail_history>(x =>
            x.SHIPPING_ORDER_ID==orderid && string.IsNullOrEmpty(x.SDH_UDF10),false
            );
            foreach (var item in records)
            {
                item.SDH_UDF10 = "T";
            }
            var ShippingIds = records.Select(x => x.SHIPPING_HISTORY_ID).ToList();
            unitofWork.Commit(true);
            TaskContextExtensions.RunAsync(new TaskContextWithWh(unity), taskUnity =>
            {
                SendMessage(orderid, ShippingIds, "中联-托盘发货");
            });
        }
        #endregion

        /// <summary>
        /// Returns "Y" only when setting SYS-Solnoren-10018 is on and the owner/SKU/LPN has no
        /// positive inventory. In every other case it returns "N".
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

        private void DealLpn(zone zone, string loc, string lpnid)
        {
            // Numbering applies only to zones whose Z_UDF1 is "Y".
            if (zone.Z_UDF1 == "Y")
            {
                var lpns = repo.GetByQuery<vinv_lot_loc_lpn_case>(
                            x =>
                                 x.LOC == loc &&
                                 x.INV_QTY > 0
                          );
                var lpnids = lpns.Select(x => x.LPN_ID).Distinct().ToList();
                // Loads the LPN records of every pallet with stock at this location, so the new
                // pallet can be numbered after them.
                var inflpns = repo.GetByIDs<lpn>(x => x.LPN_ID, lpnids);
                var inflpn = inflpns.FirstOrDefault(x => x.LPN_ID == lpnid);
                // Only LPN_UDF1 values that parse as integers count. Example: existing values "2",
                // "5" and "x" give a maximum of 5, so this pallet gets "6". With no numeric value
                // it gets "1".
                var maxlpn = inflpns.Where(x => lpnids.Contains(x.LPN_ID) && int.TryParse(x.LPN_UDF1, out int _)).OrderByDescending(x => Convert.ToInt32(x.LPN_UDF1)).FirstOrDefault();
                inflpn.LPN_UDF1 = maxlpn == null ? "1" : (Convert.ToInt32(maxlpn.LPN_UDF1) + 1).ToString();
                repo.Update(inflpn);
            }
        }

        /// <summary>
        /// Spreads the quantity over the lines in list order. Each line is filled up to its open
        /// amount, as computed from expected and received quantities. Example: open amounts 2 and 5
        /// with a quantity of 4 give histories of 2 and 2. The ref value ends at what could not be
        /// placed, which is 0 once CheckReceivingQty has passed.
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
                // The last line that can absorb the remainder takes all of it, which ends the
                // loop.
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
        /// Receives by a derived quantity, not by qty directly. Validation, line lookup and history
        /// generation all run before the lock and transaction.
        /// </summary>
        public void SteelPlateReceiving(string receiptid, string skuid, decimal qty, LotAttributeDTO lot, string ownerid, string loc, string lpn)
        {
            var sku = repo.GetByID<sku_udf>(ownerid, skuid);
            CheckDecimal(lot, sku);
            // Selects only ZONE_ID and Z_UDF1, so the returned zone carries just those two fields.
            // Z_UDF1 is the only one DealLpn reads.
            var sql = "SELECT zone.ZONE_ID,zone.Z_UDF1 FROM zone JOIN location ON zone.ZONE_ID=location.ZONE_ID WHERE location.LOC=@loc";
            var zone = repo.SqlQuery<zone>(sql, new { loc })?.FirstOrDefault();
            CheckZone(zone, loc);
            // Each dimension is divided by 100 before multiplying. Example: 600, 200 and 1 with
            // material 7.85 and qty 3 give 6 × 2 × 0.01 × 7.85 × 3 = 2.826.
            decimal length = Convert.ToDecimal(lot.LOT_ATTR04) / 100;
            decimal width = Convert.ToDecimal(lot.LOT_ATTR05) / 100;
            decimal thick = Convert.ToDecimal(lot.LOT_ATTR06) / 100;
            decimal materials = Convert.ToDecimal(sku.SKU_UDF9);
            decimal receivingqty = length * width * thick * materials * qty;
            var details = GetDetailForLot(receiptid, skuid);
            CheckDetails(details, receiptid, skuid);
            // The view limits lines to open receipts of this SKU. The base receipt_detail rows are
            // then reloaded by those line ids, because GenerateRDH works on them.
            var lineids = details.Select(x => x.LINE_ID).Distinct().ToList();
            var dets = repo.GetByQuery<receipt_detail>(
                x => x.RECEIPT_ID == receiptid &&
                    lineids.Contains(x.LINE_ID)
             );
            CheckReceivingQty(dets, receivingqty);
            var rdh = GenerateRDH(dets, ref receivingqty);
            // Every history row gets the same location, pallet and lot attributes. LOT_ATTR08
            // keeps the piece count, because the received quantity is the derived value.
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
            // Locks the receipt lines being received, grouped by receipt. The warehouse is set
            // before Lock.
            var actions = rdh.GroupBy(x => x.RECEIPT_ID).Select(x => new OrderDetailAction { OrderId = x.Key, LineIds = x.Select(n => n.RECEIPT_LINE_ID).ToList() }).ToList();
            using (var mutex = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Receiving", actions))
            {
                mutex.SetWhId(CommonMethod.GetWhGid(unity));
                mutex.Lock();
                var trans = unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
                var pProcessor = unity.Resolve<PutawayProcessor>();
                var rProcessor = unity.Resolve<ReceivingProcessor>();
                try
                {
                    rProcessor.SetIsAutoCommit(true);
                    rProcessor.SetProcessData(rdh);
                    // Putaway is created from the receiving processor's resulting data, so it must
                    // run after Exceute.
                    rProcessor.Exceute(receiptid);
                    pProcessor.SetProcessData(receiptid, false);
                    pProcessor.CreatePutaway(rProcessor.Data);
                    // Runs inside the same transaction, so the pallet number rolls back with the
                    // receipt on failure.
                    DealLpn(zone, loc, lpn);
                    unitofWork.Commit(true);
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    try
                    {
                        unitofWork.Reset();
                        trans.Rollback();
                    }
                    catch (Exception e)
                    {
                        LogEx.LogDebug(e.Message);
                    }
                    // Wraps any failure as a BusinessException carrying only the original message.
                    throw new BusinessException(ex.Message);
                }
                finally
                {
                    // The transaction is disposed in every case, after commit or rollback.
                    trans?.Dispose();
                }
            }
        }
    }
}
