/*
 * Handles changes to a receipt's putaway tasks: moving a task line to another location, deleting a
 * receipt's putaway data, assigning task lines and setting a sync flag on them.
 * ModifyPutawayTaskNew holds a lock, reverses the line's inventory, moves or splits the line,
 * re-applies the inventory and commits everything once. ModifyPutawayTask reaches a similar result
 * by cancelling the line and calling ManualPutaway again. Each public method ends by writing a
 * receipt operation record through ReceiptOperationNew.
 */
using SCM.RoleManage.DTO;
using Dapper;
using FluentFTP;
using FunctionStatusProxyService;
using Newtonsoft.Json;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.Core.Cache;
using Quantum.Framework.EF;
using Quantum.Framework.Infrastructure.Extension;
using Quantum.Framework.QuantumContexts;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.Queryer;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Configration.IService;
using SCM.Contract.Log;
using SCM.Contract.Message;
using SCM.Contract.RoleManage;
using SCM.Contract.WebWork.IService;
using SCM.UtilLibrary.Implements;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.RoleManage.ServiceDTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.SCHelper;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WebSocket.TaskPush;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {

        /// <summary>
        /// 二次上架
        /// </summary>
        public void ModifyPutawayTaskNew(string receiptid, string guid, string loc, string qty)
        {
            // The lock key is built from the task detail GUID, so two relocations of the same line
            // cannot run at once; the lock is only taken at Lock() below.
            var lockHandler = QuantumLockManagerProxy.GetQuantumLockManager(
               "ModifyPutawayTask",
               guid,
               null,
               QuantumLockManagerProxy.LockCondition.NoWait);

            // The finally block disposes the lock even when a BusinessException is thrown by one
            // of the checks.
            try
            {
                var unity = UnityTool.GetUnityContainer();
                var currConfig = unity.Resolve<WHConfigQueryDTO>();
                // The warehouse id must be set before Lock() so the lock is taken within the
                // current warehouse.
                lockHandler.SetWhId(currConfig.WH_GID);
                lockHandler.Lock();
                var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
                var uowWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
                // Commits stay blocked until ResetCommit near the end, so the inventory reversal,
                // task edits, sku_loc change and operation record are saved together by the single
                // Commit.
                uowWrap.ProhibitCommit();
                var crudRepo = unity.Resolve<CrudRepositoryBase>();

                // 检查目标货位是否有效
                var loccheck = crudRepo.GetByID<location>(loc);
                if (loccheck == null)
                {
                    throw new BusinessException(C.R("InboundInfoService_000279"));
                }
                // 检查上架任务数据
                var ptdmodel = crudRepo.GetByID<putaway_task_detail>(guid);
                if (ptdmodel.PT_STATUS_SC.Equals(ProcessStatus.Complete))
                {
                    throw new BusinessException("上架任务已完成");
                }
                if (ptdmodel.TO_LOC == loc)
                {
                    throw new BusinessException("不能与原货位相同");
                }
                var oldPTLoc = ptdmodel.TO_LOC;
                // qty is given in packs and converted to base units; for example qty "2" with
                // PACK_QTY 12 gives realqty 24. A qty of "0" falls through to the task's full
                // PUTAWAY_QTY.
                var realqty = System.Convert.ToDecimal(qty) * ptdmodel.PACK_QTY.Value;
                if (realqty == 0)
                {
                    realqty = ptdmodel.PUTAWAY_QTY.GetValueOrDefault();
                }
                // With PUTAWAY_QTY 30, a requested 3 packs of 12 (36) is rejected here.
                if (realqty > ptdmodel.PUTAWAY_QTY.GetValueOrDefault())
                {
                    throw new BusinessException("数量不能大于上架任务数量");
                }

                var invTrans = unity.Resolve<InvTransRecord>();
                // Takes realqty back out, as a negative amount, against the original detail before
                // it changes; the matching positive call below books it against the line that now
                // holds the new location.
                invTrans.ExecuteSpInventory(uow, ptdmodel, "putaway_task_detail", "N",
                     InvOperationType.PutawayTask,
                     (-1) * realqty, null, true, uowWrap.ExecuteSql, null);

                var newtd = (putaway_task_detail)null;

                // A failure to cancel the task data is only logged, so the relocation still goes
                // ahead.
                try
                {
                    unity.Resolve<TaskControlService>().CancelTaskData(ptdmodel);
                }
                catch (Exception ex)
                {
                    LogEx.LogError($"CancelTaskData出错，{ex}");
                }

                // Moving the whole quantity changes the existing line in place; a partial move
                // splits off a new line instead.
                if (ptdmodel.PUTAWAY_QTY == realqty)
                {
                    ptdmodel.TO_LOC = loc;
                    ptdmodel.TO_LPN_LOC = loc;
                    ptdmodel.SUGGEST_LOC = loc;
                }
                else
                {
                    newtd = new putaway_task_detail();
                    // The copy takes every field of the original, then gets its user info cleared,
                    // a fresh GUID and filled defaults so it is inserted as a separate row.
                    SCM.WMS7.DTO.AutoMapper.Extend(newtd, ptdmodel);
                    CommonMethod.ClearInDtoUserInfo(newtd);
                    newtd.GUID = CommonMethod.GenerateGUID();
                    newtd.PUTAWAY_QTY = realqty;
                    newtd.TO_LOC = loc;
                    newtd.TO_LPN_LOC = loc;
                    newtd.SUGGEST_LOC = loc;
                    CommonMethod.AutoFillModelData(newtd, unity);
                    // The original keeps the rest; for example 30 - 24 leaves 6 at the old
                    // location.
                    ptdmodel.PUTAWAY_QTY = CommonMethod.GetDecReduce(ptdmodel.PUTAWAY_QTY, realqty);
                    // 更新任务明细表
                    crudRepo.Insert(newtd);
                }

                //更新sku库存货位
                var ownerId = ptdmodel.SKU_OWNER_ID;
                // sku_loc holds one row per SKU and owner with the last putaway location. It takes
                // ptdmodel.TO_LOC, which is the new location after a full move and still the old
                // one after a split.
                var sku_loc = crudRepo.Get<sku_loc>(p => p.SKU_ID == ptdmodel.SKU_ID && p.OWNER_ID == ownerId);
                if (sku_loc == null)
                {
                    sku_loc = new sku_loc();
                    sku_loc.OWNER_ID = ownerId;
                    sku_loc.SKU_ID = ptdmodel.SKU_ID;
                    sku_loc.LAST_PT_LOC = ptdmodel.TO_LOC;
                    AutoFillModelData(sku_loc);
                    crudRepo.Insert(sku_loc);
                }
                else
                {
                    sku_loc.LAST_PT_LOC = ptdmodel.TO_LOC;
                }

                // newtd is set only by a split, so the re-applied quantity goes to the new line in
                // that case and to the moved original otherwise.
                invTrans.ExecuteSpInventory(uow, newtd ?? ptdmodel, "putaway_task_detail", "Y", InvOperationType.PutawayTask,
                        realqty, null, true, uowWrap.ExecuteSql, null);

                // The detail text joins the receipt id, line id and old->new location with
                // placeholders, and the comma-separated keys are passed for them.
                ReceiptOperationNew(receiptid, "BaseInfoService_000064",
                    "{0}-{1}:{2}" + receiptid + ",{3}" + ptdmodel.PT_LINE_ID + "{4}{5}" + oldPTLoc + "->" + loc,
                    "InboundInfoService_000286,DETAIL_INFO,InboundInfoService_000366,BillingService_000045,InboundInfoService_000367");

                uowWrap.ResetCommit();
                uowWrap.Commit();

                //调用消息推送
                var task = new TaskContextWithWh(unity);
                // The message push runs in its own scoped task after the commit; the task context,
                // captured above with the warehouse, is applied inside it before the work context
                // is read.
                ScopedTask.Run(taskUnity =>
                {
                    task.SetTaskContext();
                    var currentWorkContext = Context.GetCurrentWorkContxt<IWmsWorkContext>();
                    SendPutawayTaskMessage(currentWorkContext, receiptid);
                });
            }
            finally
            {
                if (lockHandler != null)
                {
                    lockHandler.Dispose();
                }
            }
        }

        /// <summary>
        /// 二次上架
        /// </summary>
        /// <param name="guid">二次上架guid</param>
        /// <param name="lpn">二次上架lpn</param>
        public string ModifyPutawayTask(string receiptid, string lineid, string loc, string qty, string guid = "", string lpn = "")
        {
            var result = string.Empty;
            var unity = UnityTool.GetUnityContainer();
            var prepo = unity.Resolve<CrudRepository<putaway_detail>>();
            var ptdrepo = unity.Resolve<CrudRepository<putaway_task_detail>>();
            var ptdmodel = ptdrepo.GetByID(lineid);
            var realqty = System.Convert.ToDecimal(qty);        //根据pack算真实操作数量

            // qty is rewritten in base units, for example "2" packs with PACK_QTY 12 becomes "24";
            // the comparisons below use this value.
            qty = (realqty * ptdmodel.PACK_QTY).ToString();

            // A completed line is left as is and an empty result is returned.
            if (!ptdmodel.PT_STATUS_SC.Equals(ProcessStatus.Complete))
            {
                var ptdcancel = new PutawayTaskDetailListQueryDTO();
                // A copy is taken before CancelPutaway, so the line's quantity, line id and
                // location stay available for the new putaways.
                WmsAutoMapper.Mapper.Map(ptdmodel, ptdcancel);
                //取消指定上架任务同时恢复库存状态
                result = this.CancelPutaway(ptdmodel.RECEIPT_ID, ptdmodel.GUID, "0");
                // A non-empty result from the cancel is returned to the caller and nothing else is
                // done.
                if (!string.IsNullOrEmpty(result))
                {
                    return result;
                }
                if (ptdcancel.PUTAWAY_QTY == Convert.ToDecimal(qty))  //对应上架数等于修改数,直接上架
                {
                    ptdcancel.TO_LOC = loc;
                    this.ManualPutaway(ptdcancel.RECEIPT_ID, ptdcancel.PT_LINE_ID.ToString(), loc, qty, fromguid: guid, lpn: lpn);
                }

                // A partial move makes two putaways: for example 24 of 30 go to loc and the
                // remaining 6 go back to the copy's TO_LOC. If qty exceeds the line's quantity,
                // neither branch runs but the record is still written.
                if (ptdcancel.PUTAWAY_QTY > Convert.ToDecimal(qty))  //对应上架数大于修改数，拆分为两行
                {
                    //上架修改数且指定guid,lpn
                    this.ManualPutaway(ptdcancel.RECEIPT_ID, ptdcancel.PT_LINE_ID.ToString(), loc, qty, fromguid: guid, lpn: lpn);
                    //剩余上架数直接上架
                    this.ManualPutaway(ptdcancel.RECEIPT_ID, ptdcancel.PT_LINE_ID.ToString(), ptdcancel.TO_LOC, (Convert.ToDecimal(ptdcancel.PUTAWAY_QTY) - Convert.ToDecimal(qty)).ToString(), fromguid: guid, lpn: lpn);
                }
                // The old location shown here is SUGGEST_LOC, not TO_LOC.
                ReceiptOperationNew(receiptid, "BaseInfoService_000064",
                    "{0}-{1}:{2}" + receiptid + ",{3}" + ptdmodel.PT_LINE_ID + "{4}{5}" + ptdmodel.SUGGEST_LOC + "->" + loc,
                    "InboundInfoService_000286,DETAIL_INFO,InboundInfoService_000366,BillingService_000045,InboundInfoService_000367");
            }
            return result;
        }

        public void DeletePutaway(string receiptid)
        {
            var unity = UnityTool.GetUnityContainer();
            var ptRepo = unity.Resolve<CrudRepository<putaway_detail>>();
            var ptdRepo = unity.Resolve<CrudRepository<putaway_task_detail>>();
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var barCode = string.Empty;
            {
                // Any completed putaway_detail row for the receipt blocks the whole delete.
                var barStatus = (ptRepo.GetByQuery(d => d.RECEIPT_ID == receiptid).Where(d => d.PT_STATUS_SC == PutawayStatus.Complete)).Count();
                if (barStatus > 0)
                {
                    barCode += C.R("InboundInfoService_000287");
                }
                else
                {
                    // Task details are deleted before putaway details, and both go in one commit.
                    ptdRepo.Delete(d => d.RECEIPT_ID == receiptid);
                    ptRepo.Delete(d => d.RECEIPT_ID == receiptid);
                    uow.Commit();
                }
            }

            // The message collected above is thrown only after the block, and only when a row
            // blocked the delete.
            if (!string.IsNullOrEmpty(barCode))
            {
                throw new BusinessException(barCode);
            }
        }

        /// <summary>
        /// 指派任务
        /// </summary>
        public string PutawayTaskAssign(string receiptid, string lineids, string putawayUser, string overDate, string level)
        {
            var result = string.Empty;
            var unity = UnityTool.GetUnityContainer();
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var ptdRepo = unity.Resolve<CrudRepository<putaway_detail>>();
            var ptdlRepo = unity.Resolve<CrudRepository<putaway_task_detail>>();
            // lineids is a comma list of task detail GUIDs; empty entries are dropped.
            var ptdlinelist = lineids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList().Select(s =>
            {
                return s;
            }).ToList();

            foreach (var ptdlmodel in ptdlRepo.GetByQuery(d => d.RECEIPT_ID.Equals(receiptid) && ptdlinelist.Contains(d.GUID)))
            {
                // Only lines that are unassigned (IS_ASSIGN empty or "N") and still Processing are
                // changed; others are skipped silently.
                if (string.IsNullOrEmpty(ptdlmodel.IS_ASSIGN) || ptdlmodel.IS_ASSIGN.Equals("N"))
                {
                    if (ptdlmodel.PT_STATUS_SC.Equals(PutawayStatus.Processing))
                    {
                        ptdlmodel.IS_ASSIGN = "Y";
                        // Empty user, date or priority arguments leave those fields as they were.
                        if (!string.IsNullOrEmpty(putawayUser))
                        {
                            ptdlmodel.ASSIGN_BY = putawayUser;
                        }
                        if (!string.IsNullOrEmpty(overDate))
                        {
                            // The date string is parsed with Convert.ToDateTime under the current
                            // culture.
                            ptdlmodel.REQUIRED_PUTAWAY_DATE = Convert.ToDateTime(overDate);
                        }
                        if (!string.IsNullOrEmpty(level))
                        {
                            ptdlmodel.PRIORITY = level;
                        }
                        // Each changed line is committed on its own inside the loop, so earlier
                        // lines stay saved if a later one fails.
                        uow.Commit();
                    }
                }
            }
            // The operation record is written even when no line matched; result is always returned
            // empty.
            ReceiptOperationNew(receiptid, "BaseInfoService_000064", string.Empty, "InboundInfoService_000288");
            return result;
        }

        /// <summary>
        /// 上架过账
        /// </summary>
        public string PutawayPosting(string receiptid, string lineids)
        {
            var result = string.Empty;
            var unity = UnityTool.GetUnityContainer();
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var ptdRepo = unity.Resolve<CrudRepository<putaway_detail>>();
            var ptdlRepo = unity.Resolve<CrudRepository<putaway_task_detail>>();
            var ptdlinelist = lineids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList().Select(s =>
            {
                return s;
            }).ToList();

            // Lines are matched by receipt and by GUID from the comma list, as in
            // PutawayTaskAssign.
            foreach (var ptdlmodel in ptdlRepo.GetByQuery(d => d.RECEIPT_ID.Equals(receiptid) && ptdlinelist.Contains(d.GUID)))
            {
                // Only lines whose IS_EDI_SYNC_FLG is "N" are set to "T"; lines with any other
                // value are left alone.
                if (ptdlmodel.IS_EDI_SYNC_FLG.Equals("N"))
                {
                    ptdlmodel.IS_EDI_SYNC_FLG = "T";
                    uow.Commit();
                }
            }
            // Written once per call, whatever number of lines changed; the empty result carries no
            // status.
            ReceiptOperationNew(receiptid, "BaseInfoService_000064", string.Empty, "上架过账");
            return result;
        }
    }
}
