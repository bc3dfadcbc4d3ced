/*
 * Confirms one putaway task line: it loads the task and its putaway detail, validates the target
 * location, and, if the task is not already complete, marks it complete and records the
 * confirmation. Confirmation then writes an inventory transaction, optionally redirects the target
 * to a virtual location bound to the LPN, and posts the inventory change. Finally, whether or not
 * the task was already complete, it queues an asynchronous message that records the location as
 * the SKU's last putaway location. The repositories and services are all resolved from the
 * passed-in work context, so the caller decides which unit of work they share.
 */
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Rule;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Common;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common.EFEx;
using SCM.Contract.WMS7.Service;
using SCM.WMS7.Service.MQ.PickTask;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Framework;
using Quantum.FrameWorkCore.Cache;
using System.Transactions;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Common.Log;
using SCM.WMS7.Service.IService.Bin;

namespace SCM.WMS7.Service.Inbound
{
    public partial class InboundFunction : BaseService
    {
        /// <summary>
        /// 确认一张上架记录,并更新上架任务的状态
        /// </summary>
        public void ExecutePutawayConfirm(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, putaway_task_detail ptd, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            var user = UserContext.GetLoginUser();
            var userssid = UserContext.GetUserSessionID();
            var putawayDtlRepo = unity.Resolve<CrudRepository<putaway_detail>>();
            var ptdRepo = unity.Resolve<CrudRepository<putaway_task_detail>>();
            var invTransRecord = unity.Resolve<InvTransRecord>();
            var locationService = unity.Resolve<ILocationService>();
            LogEx.LogInfo(C.R("确认上架获取上架明细"));
            // The task is re-read by GUID, so only the key of the passed-in ptd is relied on here;
            // its other fields are ignored except LPN_ID further down.
            var ptdmodel = ptdRepo.GetByID(ptd.GUID);
            var putawayDtl = putawayDtlRepo.GetByID(ptdmodel?.RECEIPT_ID, ptdmodel?.PT_LINE_ID);
            // Collects every task line under the same receipt and putaway line, so the detail
            // status can be derived from all of its tasks and not just this one.
            List<putaway_task_detail> putawayTaskList = ptdmodel == null ? null : ptdRepo.GetByQuery(n => n.RECEIPT_ID == ptdmodel.RECEIPT_ID && n.PT_LINE_ID == ptdmodel.PT_LINE_ID, true);
            // Fallback when the task is not visible through the repository but the newUnitofWork
            // field is set: the task and detail are read from that unit of work, and the task is
            // appended so the status calculation still includes it.
            if (ptdmodel == null && newUnitofWork != null)
            {
                ptdmodel = newUnitofWork.Get<putaway_task_detail>(n => n.GUID == ptd.GUID);
                putawayDtl = newUnitofWork.Get<putaway_detail>(n => n.RECEIPT_ID == ptdmodel.RECEIPT_ID && n.LINE_ID == ptdmodel.PT_LINE_ID);
                putawayTaskList = putawayTaskList == null ? new List<putaway_task_detail>() : putawayTaskList;
                putawayTaskList.Add(ptdmodel);
            }
            // 上架到目标货位验证:库存以及上架目标货位实际占用数量
            locationService.LocValidateCheck(ptdmodel.TO_LOC, LocStrategyOperationType.确认上架, LocStrategyBusinessType.收货_上架, new LocStrategyData
            {
                Qty = ptdmodel.PUTAWAY_QTY,
                LpnId = ptdmodel.TO_LPN_ID,
                CaseId = ptdmodel.TO_CASE_ID,
                SkuId = ptdmodel.SKU_ID,
                OwnerId = ptdmodel.OWNER_ID,
                Loc = ptdmodel.TO_LOC,
                KeyLot = ptdmodel.KEY_LOT,
                OrderId = ptdmodel.RECEIPT_ID
            });
            // Already-completed tasks skip all status, transaction and inventory work, so
            // confirming the same task twice does not post inventory twice.
            if (!ptdmodel.PT_STATUS_SC.Equals(ProcessStatus.Complete))
            {
                ptdmodel.PT_STATUS_SC = ProcessStatus.Complete;
                ptdmodel.CONFIRM_BY = user.UserID;
                ptdmodel.CONFIRM_DATE = DateTime.Now;
                ptdmodel.UPDATED_BY = user.UserID;
                ptdmodel.UPDATED_DATE = DateTime.Now;
                //更新状态
                LogEx.LogInfo(C.R("确认上架更新上架明细状态"));
                // Runs after the task is set to Complete, so the detail status reflects this
                // confirmation.
                UpdatePutawayDetailStatus(putawayDtl, putawayTaskList);
                var cache = CacheManager.GetCache();
                IOutboundSql newDB = null;
                // The SQL implementation is chosen by the warehouse database type, upper-cased;
                // without an explicit warehouse config, the warehouse in the current session is
                // used.
                if (wh == null)
                {
                    var wms7_warehouse = Contract.Common.CommonHelper.GetWarehouseFromSession();
                    newDB = unity.Resolve<IOutboundSql>(wms7_warehouse.WH_DATABASE_TYPE.ToUpper());
                }
                else
                {
                    newDB = unity.Resolve<IOutboundSql>(wh.WH_DATABASE_TYPE.ToUpper());
                }
                // A missing or empty device type in the session is recorded as "PC".
                var OPERATION_DEVICE_TYPE = SessionEx.NewInstanceEachCall.GetSession<string>("OPERATION_DEVICE_TYPE");

                LogEx.LogInfo(C.R("确认上架确认上架并更新上架明细"));
                // Exactly one affected row is required; any other count, such as 0 when no row
                // matches, aborts with a business exception before inventory is touched.
                if (newDB.ConfirmPutAwayUpdatePutAwayDetail(ptdmodel.PT_STATUS_SC, ptdmodel.UPDATED_DATE.Value, ptdmodel.UPDATED_BY, ptdmodel.GUID, !string.IsNullOrEmpty(OPERATION_DEVICE_TYPE) ? OPERATION_DEVICE_TYPE : "PC", newUnitofWork?.ExecuteSql) != 1)
                {
                    throw new BusinessException(C.R("Processor_000086"));
                }
                LogEx.LogInfo(C.R("确认上架新增交易记录"));
                // Written before the virtual-location switch below, so the transaction keeps the
                // task's original target location.
                invTransRecord.InsertPutawayInvTrans(unity, _unitofWork, ptdmodel, 0);
                #region 绑定LPN
                // Only when system setting SYS-10189 is on and the task carries a non-blank LPN.
                if (CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10189") && !string.IsNullOrWhiteSpace(CommonMethod.GetRealString(ptd.LPN_ID)))
                {
                    var lpnRepo = unity.Resolve<CrudRepository<lpn>>();
                    var upLpn = lpnRepo.GetByID(ptd.LPN_ID);
                    var locVirtual = GetVirtualLoc(ptdmodel.TO_LOC);
                    //目标货位变为虚拟货位则修改LPN上的目标货位
                    if (!string.IsNullOrWhiteSpace(locVirtual) && upLpn != null)
                    {
                        upLpn.PALLET_POSITION = ptdmodel.TO_LOC;//原货位LOC
                        upLpn.LPN_LOCATION = EnumExtensions.Code(DTO.Enum.LpnLocation.虚拟库位);
                        lpnRepo.Update(upLpn);
                        // Replacing TO_LOC here makes the inventory posting below, and the later
                        // location message, use the virtual location. The real location is kept on
                        // the LPN as PALLET_POSITION.
                        ptdmodel.TO_LOC = locVirtual;//目标货位
                    }
                }
                #endregion
                LogEx.LogInfo(C.R("确认上架更新库存"));
                // Posts the putaway quantity as a Putaway operation, passing newUnitofWork's SQL
                // executor when that field is set.
                invTransRecord.ExecuteSpInventory(_unitofWork, ptdmodel, nameof(putaway_task_detail), "N", InvOperationType.Putaway, CommonMethod.GetDecValue(ptdmodel.PUTAWAY_QTY), null, true, newUnitofWork == null ? null : newUnitofWork.ExecuteSql);

            }
            LogEx.LogInfo(C.R("确认上架更细当前货品的最后上架货位"));
            // Only owner, SKU and last putaway location are filled; the other fields copied into
            // the message keep their defaults.
            var skuloc = new sku_loc();
            skuloc.OWNER_ID = ptdmodel.OWNER_ID;
            skuloc.SKU_ID = ptdmodel.SKU_ID;
            skuloc.LAST_PT_LOC = ptdmodel.TO_LOC;

            // The message is sent inside a started ScopedTask, and the LocAdjust result is started
            // as well.
            new ScopedTask(() =>
            {
                IInventoryTransactionMq inv = unity.ResolveForMQ<IInventoryTransactionMq>();
                inv.LocAdjust(new B2BSkuLoc[] { new B2BSkuLoc()
                {
                    OWNER_ID = skuloc.OWNER_ID,
                    SKU_ID = skuloc.SKU_ID,
                    LOC = ptdmodel.TO_LOC,
                    SET_LOC_TYPE = skuloc.LOC_TYPE,
                    ASSIGN_LOC_RULE = skuloc.ASSIGN_LOC_RULE,
                    SKU_TOP = skuloc.SKU_TOP,
                    SKU_UOM = skuloc.SKU_UOM,
                    ROTATION = skuloc.ROTATION,
                    TAG_NO = skuloc.TAG_NO,
                    SMALLEST_CASE = skuloc.SMALLEST_CASE,
                    SKU_PRIORITY = skuloc.SKU_PRIORITY,
                    LAST_PT_LOC = skuloc.LAST_PT_LOC
                } }, ptdmodel.PT_LINE_ID, LpnLocation.入库库位, SetLocTypeOperate.确认上架更新).Start();
            }).Start();
        }
    }
}
