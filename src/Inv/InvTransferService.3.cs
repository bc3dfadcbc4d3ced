/*
 * Confirms the pending pick tasks of one stock transfer order and returns a list of per-line or
 * per-order results with IS_OK set to "Y" or "N". After order-level checks, it groups the pick
 * tasks by detail line. For each pick it works out the target lot, validates the target location,
 * and queues inventory SQL and inventory-transaction records in shared buffers instead of writing
 * them at once. Only after every line has passed does it open a transaction where needed, run the
 * buffered SQL in batches of up to 500 statements, update and log the order, and commit.
 * Downstream messages are sent last.
 */
using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;

using System.Linq;
using System.Text;

using SCM.WMS7.DTO.Criteria.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.DTO;
using Quantum.FrameWorkCore.ExceptionEx;
using System.Linq.Expressions;

using SCM.WMS7.Model.Models;

using SCM.WMS7.DTO;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.Common;
using Quantum.Framework;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.DTO.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Tools;
using SCM.Common.Sql;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.DTO.DTO.Inbound;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.Service.Inv
{
    public partial class InvTransferService : BaseService, IInvTransferService
    {
        /// <summary>
        /// 移位确认接口
        /// </summary>
        /// <returns></returns>
        public List<SyncResult> Confirm()
        {
            // Collects one entry per failed line, or a single "Y" or "N" entry for the whole
            // order; an empty list means there was nothing to confirm.
            List<SyncResult> result = new List<SyncResult>();
            // The target order status; it is used for the flow check, for the order update after
            // the SQL runs, and for the operation-log text.
            int setStatus = InvTransferStatus.Confirmed;
            //基础检查
            CheckExist();
            var InvCommonMethod = _unity.Resolve<InvCommonMethod>();

            var locService = _unity.Resolve<ILocationService>();
            //检查状态流转
            CheckFlow(setStatus);
            //检查操作标识
            CheckAfterFlag();

            //检查波次内是否存在拣货任务
            CheckWavePickTaskDoing();
            //获取下架任务

            List<inv_transfer_pick_detail> pickTaskList = _repo.GetByQuery<inv_transfer_pick_detail>(x => x.TRANSFER_ID == _order.TRANSFER_ID && x.TRANSFER_STATUS_SC == 10, true);
            if (pickTaskList.Count == 0)
            {
                // With no pick tasks, nothing is written: the order status, the log and the
                // messages are all left untouched.
                return result;
            }

            // Each group holds every pick task for one detail line, so line totals and status can
            // be worked out once per line.
            var details = pickTaskList.GroupBy(n => n.LINE_ID);
            decimal[] lineIds = details.Select(n => n.Key).ToArray();
            // Holds only the detail lines touched in this call; after the commit it feeds the
            // inventory-change message.
            var inv_transfer_details = Details.Where(q => lineIds.Contains(q.LINE_ID)).ToList();

           

            string[] lotIds = pickTaskList.Select(n => n.LOT).Distinct().ToArray();


            // Loads all source lots in one query; a pick whose lot is missing makes the First call
            // below throw, and that exception is handled by the per-line catch.
            List<lot_attribute> lots = _repo.GetByQuery<lot_attribute>(n => lotIds.Contains(n.LOT), true);



            List<string> toLocs = pickTaskList.Select(s => s.TO_LOC).Distinct().ToList();

            _repo.GetByQuery<location>(q => toLocs.Contains(q.LOC), true);//将符合条件的所有实体数据库原值保护起来，方便后续物料过账使用


            InvTransRecord invTransRecord = _unity.Resolve<InvTransRecord>();//调用服务
            WHConfigQueryDTO whConfig = _unity.Resolve<WHConfigQueryDTO>();
            // Uppercased so it can be compared with ResolveName.ExecuteSql_Oracle, which chooses
            // how the buffered SQL is wrapped and run.
            string dbType = whConfig.WH_DATABASE_TYPE.ToUpper();

            // Inventory-transaction records gathered by SaveTransferInvTrans; they are only added
            // to the context inside the final transaction.
            List<inv_trans> ilvTrans = new List<inv_trans>();

            // Buffers of ';'-separated SQL, filled while the lines are processed and run only
            // after every line has succeeded. This way a failed line leaves nothing applied to the
            // database.
            StringBuilder deleteStr = new StringBuilder();
            StringBuilder replaceTransStr = new StringBuilder();


            // The line statuses passed to CheckDetailStatus; a line it rejects is reported as "N"
            // and skipped.
            int[] arr = new[] { InvTransferStatus.PartAllocated, InvTransferStatus.Allocated, InvTransferStatus.PartConfirmed };

            foreach (var detailGroup in details)
            {
                decimal lineId = detailGroup.Key;
                inv_transfer_detail parent = Details.FirstOrDefault(n => n.LINE_ID == lineId);
                // A pick group with no matching detail line is reported as "N", and processing
                // carries on with the next group instead of stopping.
                if (parent == null)
                {
                    result.Add(new SyncResult
                    {
                        IS_OK = "N",
                        DATA_ID = _order.TRANSFER_ID,
                        DATA_LINE_ID = lineId.ToString(),
                        ERROR_MSG = C.R("Inv_000150")//sql明细未找到对应的父表明细记录
                    });
                    continue;
                }
                // Any exception in a line, whether from the checks, the lot lookup, the location
                // validation or the update, ends the whole call in the catch below.
                try
                {
                    //校验详细行状态是否可以确认
                    SyncResult syncCheckStatus = CheckDetailStatus(parent, arr);
                    if (syncCheckStatus.IS_OK == "N")
                    {
                        result.Add(syncCheckStatus);
                        continue;
                    }

                    //校验 移位确认数量之和不能大于申请数
                    CheckDetailAllocatedQty(parent);
                    CheckDetailAllocatedStatus(parent);
                    decimal confirm_qty_sum = 0;
                    foreach (var pick in detailGroup)
                    {
                        // A fresh inv_transfer_detail built from the parent. The TO_ fields worked
                        // out below are set on this object, so the assignments themselves leave
                        // the parent line unchanged.
                        inv_transfer_detail cmd = parent.MapData<inv_transfer_detail, inv_transfer_detail>(new inv_transfer_detail(), null, "", false, false, true, false);

                        lot_attribute lot = lots.First(n => n.LOT == pick.LOT);
                        // For string attributes, the parent's TO value is used whenever either the
                        // parent's TO or FROM value is non-empty. The pick lot's value is used
                        // only when both are empty. Example: TO empty and FROM "A" gives an empty
                        // TO; TO and FROM both empty gives lot.LOT_ATTR01.
                        cmd.TO_LOT_ATTR01 = string.IsNullOrEmpty(parent.TO_LOT_ATTR01) && string.IsNullOrEmpty(parent.FROM_LOT_ATTR01) ? lot.LOT_ATTR01 : parent.TO_LOT_ATTR01;
                        cmd.TO_LOT_ATTR02 = string.IsNullOrEmpty(parent.TO_LOT_ATTR02) && string.IsNullOrEmpty(parent.FROM_LOT_ATTR02) ? lot.LOT_ATTR02 : parent.TO_LOT_ATTR02;
                        cmd.TO_LOT_ATTR03 = string.IsNullOrEmpty(parent.TO_LOT_ATTR03) && string.IsNullOrEmpty(parent.FROM_LOT_ATTR03) ? lot.LOT_ATTR03 : parent.TO_LOT_ATTR03;
                        cmd.TO_LOT_ATTR04 = string.IsNullOrEmpty(parent.TO_LOT_ATTR04) && string.IsNullOrEmpty(parent.FROM_LOT_ATTR04) ? lot.LOT_ATTR04 : parent.TO_LOT_ATTR04;
                        cmd.TO_LOT_ATTR05 = string.IsNullOrEmpty(parent.TO_LOT_ATTR05) && string.IsNullOrEmpty(parent.FROM_LOT_ATTR05) ? lot.LOT_ATTR05 : parent.TO_LOT_ATTR05;
                        cmd.TO_LOT_ATTR06 = string.IsNullOrEmpty(parent.TO_LOT_ATTR06) && string.IsNullOrEmpty(parent.FROM_LOT_ATTR06) ? lot.LOT_ATTR06 : parent.TO_LOT_ATTR06;
                        cmd.TO_LOT_ATTR07 = string.IsNullOrEmpty(parent.TO_LOT_ATTR07) && string.IsNullOrEmpty(parent.FROM_LOT_ATTR07) ? lot.LOT_ATTR07 : parent.TO_LOT_ATTR07;
                        cmd.TO_LOT_ATTR08 = string.IsNullOrEmpty(parent.TO_LOT_ATTR08) && string.IsNullOrEmpty(parent.FROM_LOT_ATTR08) ? lot.LOT_ATTR08 : parent.TO_LOT_ATTR08;
                        cmd.TO_LOT_ATTR09 = string.IsNullOrEmpty(parent.TO_LOT_ATTR09) && string.IsNullOrEmpty(parent.FROM_LOT_ATTR09) ? lot.LOT_ATTR09 : parent.TO_LOT_ATTR09;
                        cmd.TO_LOT_ATTR10 = string.IsNullOrEmpty(parent.TO_LOT_ATTR10) && string.IsNullOrEmpty(parent.FROM_LOT_ATTR10) ? lot.LOT_ATTR10 : parent.TO_LOT_ATTR10;
                        cmd.TO_LOT_ATTR11 = string.IsNullOrEmpty(parent.TO_LOT_ATTR11) && string.IsNullOrEmpty(parent.FROM_LOT_ATTR11) ? lot.LOT_ATTR11 : parent.TO_LOT_ATTR11;
                        cmd.TO_LOT_ATTR12 = string.IsNullOrEmpty(parent.TO_LOT_ATTR12) && string.IsNullOrEmpty(parent.FROM_LOT_ATTR12) ? lot.LOT_ATTR12 : parent.TO_LOT_ATTR12;
                        cmd.TO_LOT_ATTR13 = string.IsNullOrEmpty(parent.TO_LOT_ATTR13) && string.IsNullOrEmpty(parent.FROM_LOT_ATTR13) ? lot.LOT_ATTR13 : parent.TO_LOT_ATTR13;
                        cmd.TO_LOT_ATTR14 = string.IsNullOrEmpty(parent.TO_LOT_ATTR14) && string.IsNullOrEmpty(parent.FROM_LOT_ATTR14) ? lot.LOT_ATTR14 : parent.TO_LOT_ATTR14;
                        cmd.TO_LOT_ATTR15 = string.IsNullOrEmpty(parent.TO_LOT_ATTR15) && string.IsNullOrEmpty(parent.FROM_LOT_ATTR15) ? lot.LOT_ATTR15 : parent.TO_LOT_ATTR15;
                        cmd.TO_LOT_ATTR16 = string.IsNullOrEmpty(parent.TO_LOT_ATTR16) && string.IsNullOrEmpty(parent.FROM_LOT_ATTR16) ? lot.LOT_ATTR16 : parent.TO_LOT_ATTR16;
                        cmd.TO_LOT_ATTR17 = string.IsNullOrEmpty(parent.TO_LOT_ATTR17) && string.IsNullOrEmpty(parent.FROM_LOT_ATTR17) ? lot.LOT_ATTR17 : parent.TO_LOT_ATTR17;
                        cmd.TO_LOT_ATTR18 = string.IsNullOrEmpty(parent.TO_LOT_ATTR18) && string.IsNullOrEmpty(parent.FROM_LOT_ATTR18) ? lot.LOT_ATTR18 : parent.TO_LOT_ATTR18;
                        cmd.TO_LOT_ATTR19 = string.IsNullOrEmpty(parent.TO_LOT_ATTR19) && string.IsNullOrEmpty(parent.FROM_LOT_ATTR19) ? lot.LOT_ATTR19 : parent.TO_LOT_ATTR19;
                        cmd.TO_LOT_ATTR20 = string.IsNullOrEmpty(parent.TO_LOT_ATTR20) && string.IsNullOrEmpty(parent.FROM_LOT_ATTR20) ? lot.LOT_ATTR20 : parent.TO_LOT_ATTR20;
                        cmd.TO_LOT_ATTR21 = string.IsNullOrEmpty(parent.TO_LOT_ATTR21) && string.IsNullOrEmpty(parent.FROM_LOT_ATTR21) ? lot.LOT_ATTR21 : parent.TO_LOT_ATTR21;
                        cmd.TO_LOT_ATTR22 = string.IsNullOrEmpty(parent.TO_LOT_ATTR22) && string.IsNullOrEmpty(parent.FROM_LOT_ATTR22) ? lot.LOT_ATTR22 : parent.TO_LOT_ATTR22;
                        cmd.TO_LOT_ATTR23 = string.IsNullOrEmpty(parent.TO_LOT_ATTR23) && string.IsNullOrEmpty(parent.FROM_LOT_ATTR23) ? lot.LOT_ATTR23 : parent.TO_LOT_ATTR23;
                        cmd.TO_LOT_ATTR24 = string.IsNullOrEmpty(parent.TO_LOT_ATTR24) && string.IsNullOrEmpty(parent.FROM_LOT_ATTR24) ? lot.LOT_ATTR24 : parent.TO_LOT_ATTR24;
                        cmd.TO_LOT_ATTR25 = string.IsNullOrEmpty(parent.TO_LOT_ATTR25) && string.IsNullOrEmpty(parent.FROM_LOT_ATTR25) ? lot.LOT_ATTR25 : parent.TO_LOT_ATTR25;
                        // Attributes 26–30 are nullable, so "set" means HasValue rather than
                        // non-empty. The pick lot supplies the value only when neither parent
                        // value has one.
                        cmd.TO_LOT_ATTR26 = parent.TO_LOT_ATTR26.HasValue || parent.FROM_LOT_ATTR26.HasValue ? parent.TO_LOT_ATTR26 : lot.LOT_ATTR26;
                        cmd.TO_LOT_ATTR27 = parent.TO_LOT_ATTR27.HasValue || parent.FROM_LOT_ATTR27.HasValue ? parent.TO_LOT_ATTR27 : lot.LOT_ATTR27;
                        cmd.TO_LOT_ATTR28 = parent.TO_LOT_ATTR28.HasValue || parent.FROM_LOT_ATTR28.HasValue ? parent.TO_LOT_ATTR28 : lot.LOT_ATTR28;
                        cmd.TO_LOT_ATTR29 = parent.TO_LOT_ATTR29.HasValue || parent.FROM_LOT_ATTR29.HasValue ? parent.TO_LOT_ATTR29 : lot.LOT_ATTR29;
                        cmd.TO_LOT_ATTR30 = parent.TO_LOT_ATTR30.HasValue || parent.FROM_LOT_ATTR30.HasValue ? parent.TO_LOT_ATTR30 : lot.LOT_ATTR30;
                     
                        cmd.TO_FACTORY_CODE = string.IsNullOrEmpty((parent.TO_FACTORY_CODE ?? "")) && string.IsNullOrEmpty((parent.FROM_FACTORY_CODE ?? "")) ? lot.FACTORY_CODE : parent.TO_FACTORY_CODE;
                        cmd.TO_STORAGE_LOCATION = string.IsNullOrEmpty((parent.TO_STORAGE_LOCATION ?? "")) && string.IsNullOrEmpty((parent.FROM_STORAGE_LOCATION ?? "")) ? lot.STORAGE_LOCATION : parent.TO_STORAGE_LOCATION;
                        cmd.TO_EXTERNAL_LOT = string.IsNullOrEmpty((parent.TO_EXTERNAL_LOT ?? "")) && string.IsNullOrEmpty((parent.FROM_EXTERNAL_LOT ?? "")) ? lot.EXTERNAL_LOT : parent.TO_EXTERNAL_LOT;
                        cmd.TO_SKU_PROPERTY = string.IsNullOrEmpty((parent.TO_SKU_PROPERTY ?? "")) && string.IsNullOrEmpty((parent.FROM_SKU_PROPERTY ?? "")) ? lot.SKU_PROPERTY : parent.TO_SKU_PROPERTY;
                        // Dates count as set only when they have a value that is not
                        // DateTime.MinValue. A parent date equal to MinValue therefore falls back
                        // to the lot's date.
                        cmd.TO_PRODUCE_DATE = ((parent.TO_PRODUCE_DATE.HasValue && parent.TO_PRODUCE_DATE != DateTime.MinValue) || (parent.FROM_PRODUCE_DATE.HasValue && parent.FROM_PRODUCE_DATE != DateTime.MinValue) ? parent.TO_PRODUCE_DATE : lot.PRODUCE_DATE);
                        cmd.TO_EXPIRE_DATE = ((parent.TO_EXPIRE_DATE.HasValue && parent.TO_EXPIRE_DATE != DateTime.MinValue) || (parent.FROM_EXPIRE_DATE.HasValue && parent.FROM_EXPIRE_DATE != DateTime.MinValue) ? parent.TO_EXPIRE_DATE : lot.EXPIRE_DATE);
                        cmd.TO_RECEIPT_DATE = ((parent.TO_RECEIPT_DATE.HasValue && parent.TO_RECEIPT_DATE != DateTime.MinValue) || (parent.FROM_RECEIPT_DATE.HasValue && parent.FROM_RECEIPT_DATE != DateTime.MinValue) ? parent.TO_RECEIPT_DATE : lot.RECEIPT_DATE);
                        // The pack check pairs TO_PACK_ID with PACK_ID rather than a FROM field;
                        // the lot's PACK_ID is used only when both are empty.
                        cmd.TO_PACK_ID = string.IsNullOrEmpty((parent.TO_PACK_ID ?? "")) && string.IsNullOrEmpty((parent.PACK_ID ?? "")) ? lot.PACK_ID : parent.TO_PACK_ID;
                        cmd.OWNER_ID = parent.OWNER_ID;
                        cmd.SKU_OWNER_ID = parent.SKU_OWNER_ID;
                        cmd.SKU_ID = parent.SKU_ID;

                        // The source lot comes from the pick, not the parent, so picks from
                        // different lots on the same line each get their own target lot.
                        cmd.FROM_LOT = pick.LOT;
                        cmd.FROM_KEY_LOT = pick.KEY_LOT;
                        lot_attribute newLot = null;

                        // Each pick gets its own child container. The lot lookup runs in that
                        // container's work context, and on failure only that child's unit of work
                        // is reset.
                        using (var container = UnityTool.GetCreateChildContainer(whConfig))
                        {
                            var child = container.WorkContext as IWmsWorkContext;
                            try
                            {
                                // Works out the lot and key lot that match the cmd's "TO_"
                                // attributes for a TR transaction; the result becomes the pick's
                                // target lot.
                                newLot = cmd.GetCheckLotAndKeyLot<inv_transfer_detail>(TransType.TR, "TO_", whConfig, child);
                            }
                            catch (Exception)
                            {
                                child.Resolve<UnitOfWork<scmwmsContext>>().Reset();
                            }

                            pick.TO_KEY_LOT = newLot.KEY_LOT;
                            pick.TO_LOT = newLot.LOT;

                            // Works out the inventory change for the pick quantity as SQL and
                            // appends it to deleteStr instead of running it now.
                            invTransRecord.ExecuteSpInventory(_unitofWork, pick, "inv_transfer_pick_detail", "Y", InvOperationType.TransferConfirm, pick.TRANSFER_QTY.GetDecValue(), null, false, deleteStr, null, InventoryExecuteType.Sql);
                            // Adds this pick's inventory-transaction rows to ilvTrans, using the
                            // new target lot.
                            invTransRecord.SaveTransferInvTrans(_unity, _unitofWork, pick, newLot, 0, ilvTrans, null);
                            // Marks the pick task confirmed on the entity; it is written when the
                            // unit of work commits later.
                            pick.TRANSFER_STATUS_SC = InvTransferStatus.Confirmed;

                            // Checks the target location against its strategy rules, using this
                            // pick's quantity, LPN, case, SKU, owner and target key lot.
                            locService.LocValidateCheck(pick.TO_LOC, LocStrategyOperationType.InTransfer, LocStrategyBusinessType.DockReceipt, new LocStrategyData
                            {
                                Qty = pick.TRANSFER_QTY,
                                LpnId = pick.TO_LPN_ID,
                                CaseId = pick.TO_CASE_ID,
                                SkuId = pick.SKU_ID,
                                OwnerId = pick.OWNER_ID,
                                Loc = pick.TO_LOC,
                                KeyLot = pick.TO_KEY_LOT,
                                OrderId = pick.TRANSFER_ID,
                            });

                            // A running total of the quantities confirmed for this line in this
                            // call, passed to the detail update below.
                            confirm_qty_sum += pick.TRANSFER_QTY.Value;

                        }
                    }

                    // The new confirmed total is this call's picks plus what was already
                    // confirmed. Example: line quantity 10 with 4 already confirmed and picks of
                    // 3+3 gives 10, so the line is Confirmed. A single pick of 3 gives 7, so it is
                    // PartConfirmed. A null TRANSFER_CONFIRM_QTY makes the sum null, which never
                    // equals the line quantity.
                    decimal? parentTransferConfirmQty = detailGroup.Sum(n => n.TRANSFER_QTY) + parent.TRANSFER_CONFIRM_QTY;
                    parent.TRANSFER_STATUS_SC = parentTransferConfirmQty == parent.TRANSFER_QTY ? InvTransferStatus.Confirmed : InvTransferStatus.PartConfirmed;

                    // The update must report exactly one affected row; any other count throws, and
                    // that throw is handled by the catch below. It is given replaceTransStr as the
                    // buffer for further SQL.
                    if (WorkContextExtensions.Resolve<IOutboundSql>(_unity, dbType).InvTransferPickUpdateInvTransferDetail(parent, confirm_qty_sum, replaceTransStr) != 1)
                    {
                        throw new BusinessException(C.R("Inv_000098"));//更新拣货任务失败
                    }

                }
                catch (Exception ex)
                {
                    // On failure the parent is reloaded and the unit of work reset. The call then
                    // returns at once, so later lines are not processed and none of the buffered
                    // SQL or transaction records is ever run.
                    LogEx.LogError("InvTransferPickUpdateInvTransferDetailEx:", ex);
                    //发生异常还原上一个状态
                    _repo.Reload(parent);
                    _unitofWork.Reset();
                    result.Add(new SyncResult
                    {
                        IS_OK = "N",
                        DATA_ID = _order.TRANSFER_ID,
                        DATA_LINE_ID = lineId.ToString(),
                        ERROR_MSG = ex.Message + "，日志ID：" + LogEx.GetTransactionId()
                    });
                    return result;
                }
            }
            // committed becomes true only after this method commits its own transaction; the outer
            // catch relies on it.
            IDbContextTransaction tran = null;
            bool committed = false;
            //启动事务处理，需要区分本身是否已有事务
            if (_unitofWork.DataContext.Database.CurrentTransaction == null)
            {
                // A new transaction is opened only when none is active. If one is already active,
                // tran stays null and commit or rollback is left to whoever owns it.
                tran = _unitofWork.DataContext.Database.BeginTransaction();
            }
            try
            {
                if (ilvTrans.Any())
                {

                    _unitofWork.DataContext.inv_trans.AddRange(ilvTrans);
                    invTransRecord.Notify(_unity, ilvTrans.ToArray());
                }
                if (replaceTransStr.Length > 0)
                {
                    List<string> listSql = new List<string>();
                    List<string> trans = replaceTransStr.ToString().Split(';', StringSplitOptions.RemoveEmptyEntries).ToList();
                    // More than 500 statements are run in batches of 500, with SpecStrMethod
                    // applied to each statement. Example: 1,201 statements give batches of 500,
                    // 500 and 201, and the loop stops because 201 < 500. Exactly 1,000 gives two
                    // batches, then an empty page ends the loop.
                    if (trans.Count > 500)
                    {
                        for (int i = 0; ; i++)
                        {
                            List<string> record = trans.Skip(i * 500).Take(500).ToList();
                            if (record.Count == 0)
                                break;
                            string spec = string.Join(";", record.Select(s => CommonMethod.SpecStrMethod(s)).ToArray());
                            // On Oracle each batch is wrapped in ORACLE_TRANS_FORMAT before it is
                            // run.
                            if (dbType == ResolveName.ExecuteSql_Oracle)
                                spec = string.Format(ORACLE_TRANS_FORMAT, spec);
                            listSql.Add(spec);
                            if (record.Count < 500)
                                break;
                        }
                    }
                    else
                    {
                        // With 500 or fewer statements, the whole buffer is formatted and run as
                        // one command.
                        string formatSql = CommonMethod.SpecStrMethod(replaceTransStr.ToString());
                        if (dbType == ResolveName.ExecuteSql_Oracle)
                            formatSql = string.Format(ORACLE_TRANS_FORMAT, formatSql);
                        listSql.Add(formatSql);
                    }
                    listSql.ForEach(f => this._unitofWork.DataContext.Database.ExecuteSqlRaw(f));
                }

                if (deleteStr.Length > 0)
                {
                    List<string> listSql = new List<string>();

                    List<string> inventory = deleteStr.ToString().Split(';', StringSplitOptions.RemoveEmptyEntries).ToList();
                    if (inventory.Count > 500)
                    {
                        for (int i = 0; ; i++)
                        {
                            List<string> record = inventory.Skip(i * 500).Take(500).ToList();
                            if (record.Count == 0)
                                break;
                            string spec = string.Join(";", record.Select(s => CommonMethod.SpecStrMethod(s)).ToArray());

                            listSql.Add(spec);
                            if (record.Count < 500)
                                break;
                        }
                    }
                    else
                    {
                        string formatSql = CommonMethod.SpecStrMethod(deleteStr.ToString());
                        listSql.Add(formatSql);
                    }
                    // On Oracle the inventory SQL is split again and run one statement at a time,
                    // with no wrapper. Other databases run each batch as one command.
                    if (dbType == ResolveName.ExecuteSql_Oracle)
                    {
                        foreach (var item in listSql)
                        {
                            foreach (var item1 in item.Split(';', StringSplitOptions.RemoveEmptyEntries))
                            {
                                this._unitofWork.DataContext.Database.ExecuteSqlRaw(item1);
                            }
                        }
                    }
                    else
                    {
                        listSql.ForEach(f => this._unitofWork.DataContext.Database.ExecuteSqlRaw(f));
                    }

                   
                }
                // Saves the tracked changes, such as pick statuses and inventory-transaction rows,
                // before the order-level update below.
                _unitofWork.Commit(true);
                //移动位置前置，后续操作失败，不影响物料的移位
                UpdateOrderStatus(setStatus);

                _order.TRANSFER_CONFIRM_BY = loginUser.UserID;
                _order.TRANSFER_CONFIRM_DATE = DateTime.Now;

                // Totals the confirmed quantity over all of the order's detail lines, not just the
                // lines confirmed in this call.
                _order.TOTAL_CONFIRM_QTY = Details.Sum(s => s.TRANSFER_CONFIRM_QTY);

                _repo.Update(_order);//因为前面各个阶段有状态，所以也会更新，这里就直接让他更新
                string logStr = _sysCode.GetDetailName(setStatus.ToString());
                _operationLogProcessor.UdfLog(new UdfOperationInfo
                {
                    BussnessId = _order.TRANSFER_ID,
                    OperationModule = OperationModule.TRANSFER,
                    OperationLog = "#" + logStr + "#"
                });


                // A second save for the order update and its operation log.
                _unitofWork.Commit(true);

                if (tran != null)
                {
                    // Set only here, so a failure after this point is not rolled back; the catch
                    // still reports success.
                    tran.Commit();
                    committed = true;
                }

                // Downstream messages are sent only after the commit. If they fail after a local
                // commit, the catch logs the error and still reports "Y".
                SendOMSMessage();

                result.Add(new SyncResult
                {
                    IS_OK = "Y",
                    DATA_ID = _order.TRANSFER_ID
                });

                // Sends the SKU ids of touched lines whose SKU property changes between source and
                // target, along with all touched detail lines.
                CommonMethod.SendInvChangeMessage(
                    inv_transfer_details.FindAll(d => d.FROM_SKU_PROPERTY != d.TO_SKU_PROPERTY).Select(d => d.SKU_ID).Distinct().ToList()
                    , "InvTransfer", inv_transfer_details.Select(d => (object)d).ToList());
            }
            catch (Exception ex)
            {
                LogEx.LogError("ConfirmEx:", ex);
                if (committed)
                {
                    // The local data is already committed, so the result is forced to "Y", adding
                    // it only if none is present yet.
                    if (!result.Any(r => r.IS_OK == "Y"))
                        result.Add(new SyncResult { IS_OK = "Y", DATA_ID = _order.TRANSFER_ID });
                    return result;
                }
                if (tran != null)
                {
                    // Rolls back only a transaction this method opened. When the transaction
                    // belongs to a caller, committed stays false, so any failure, including one
                    // from the message sends, is reported as "N" without a rollback here.
                    tran.Rollback();
                }
                LogEx.LogInfo(C.R("Inv_000211") + ex.Message);
                result.Add(new SyncResult
                {
                    IS_OK = "N",
                    DATA_ID = _order.TRANSFER_ID,
                    ERROR_MSG = ex.Message + "，日志ID：" + LogEx.GetTransactionId()
                });
                return result;
            }
            finally
            {
                if (tran != null)
                {
                    // Disposes a transaction this method opened, whether it was committed, rolled
                    // back, or left after an early return.
                    tran?.Dispose();
                }
            }

            return result;
        }
    }
}
