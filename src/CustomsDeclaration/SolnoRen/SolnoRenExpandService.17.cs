/*
 * Warehouse operations for customs-declaration work: moving stock between locations and confirming
 * the move, packing a wave's picked goods into a shipping container, cancelling or deleting
 * container lines, resizing a container, checking receipt process order and shifting empty-pallet
 * counts between locations. Most public methods first take a named lock from
 * QuantumLockManagerProxy, set the warehouse on it and lock, then do their checks. Container and
 * packing changes go through ShippingContainerService inside TranCommit, which owns the database
 * transaction and rollback. The lock is held until the using block ends, so the checks and the
 * commit run under the same lock.
 */
using FunctionStatusProxyService;
using Quantum.Framework;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Inventory;
using SCM.WMS7.Service.LocationManage;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    public partial class SolnoRenExpandService : BaseService, IAppService
    {
        /// <summary>
        /// 库存移动并确认
        /// </summary>
        /// <param name="ownerId">货主ID</param>
        /// <param name="skuid">商品ID</param>
        /// <param name="vendorId">供应商ID</param>
        /// <param name="loc">起始货位</param>
        /// <param name="toloc">目标货位</param>
        /// <param name="isSerival">是否序列号</param>
        /// <param name="serivalNo">序列号</param>
        /// <param name="moveQty">移动数量</param>
        /// <param name="invMoveEditDTO">库存移动</param>
        public void CreatInvMoveAndConfirm(string ownerId, string skuid, string vendorId, string loc, string toloc, bool isSerival, string serivalNo, decimal moveQty, InvMoveEditDTO invMoveEditDTO)
        {
            // The lock key combines the source location and SKU with the NoWait condition, so two
            // moves of the same SKU from the same location do not overlap.
            using (var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("CreatInvMoveAndConfirm", loc, null, QuantumLockManagerProxy.LockCondition.NoWait, skuid))
            {
                qlm.SetWhId(CommonMethod.GetWhGid(unity));//加锁前设置对应仓库
                qlm.Lock();//申请锁
                var vinv_lot_loc_lpn_cases = new List<vinv_lot_loc_lpn_case>();

                // Only rows with available quantity above zero are candidates; vendor, lot, LPN
                // and case filters are added to this same expression below, each only when its
                // value is not empty.
                var def = new DefaultLambdaExpression<vinv_lot_loc_lpn_case>(x => x.OWNER_ID == ownerId && x.SKU_ID == skuid && x.LOC == loc && x.AVAILABLE_QTY > default(int));
                if (!string.IsNullOrEmpty(vendorId))
                {
                    def.Append("VENDOR_ID", vendorId);
                }
                var invMoveDetailEditDTOs = new List<InvMoveDetailEditDTO>();
                if (isSerival)
                {

                    // The serial must currently sit at the source location; CheckInvSerial
                    // validates the record before its LOT, LPN_ID and CASE_ID are read.
                    var invSerialInfo = repo.Get<inv_serial>(x => x.SERIAL_NO == serivalNo && x.LOC == loc, false);
                    //校验序列号信息
                    CheckInvSerial(serivalNo, invSerialInfo);
                    if (!string.IsNullOrEmpty(invSerialInfo.LOT)) def.Append("LOT", invSerialInfo.LOT);
                    if (!string.IsNullOrEmpty(invSerialInfo.LPN_ID)) def.Append("LPN_ID", invSerialInfo.LPN_ID);
                    if (!string.IsNullOrEmpty(invSerialInfo.CASE_ID)) def.Append("CASE_ID", invSerialInfo.CASE_ID);
                    // Ordering by RECEIPT_DATE puts the earliest-received stock first when the
                    // detail lines are generated.
                    vinv_lot_loc_lpn_cases = repo.GetQueryableByQuery(def.GetExpression(), false).AsNoTracking().OrderBy(x => x.RECEIPT_DATE).ToList();
                }
                else
                {
                    //查询可用量
                    //查询可用量
                    vinv_lot_loc_lpn_cases = repo.GetQueryableByQuery(def.GetExpression(), false).AsNoTracking().ToList();
                    // The non-serial path leaves the rows unordered and passes them through
                    // FilterStockQTY, limited to the source location, before the quantity check.
                    vinv_lot_loc_lpn_cases = FilterStockQTY(vinv_lot_loc_lpn_cases, new List<string> { loc });
                }
                // Detail generation only runs if CheckInvQty accepts the rows for moveQty, and
                // CreateAndConfirm receives the generated details together with the header DTO
                // from the caller.
                CheckInvQty(vinv_lot_loc_lpn_cases, moveQty);
                invMoveDetailEditDTOs = GenInvMoveDetails(vinv_lot_loc_lpn_cases, toloc, moveQty, serivalNo, isSerival);
                CreateAndConfirm(invMoveEditDTO, invMoveDetailEditDTOs);

            }
        }


        public void WavePackingContainer(string waveId, string shippingContainerId, string skuId, decimal packQTY)
        {
            // The lock is keyed by wave and SKU, so concurrent packing of the same SKU in one wave
            // is serialized.
            using (var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("WavePackingContainer", waveId, null, QuantumLockManagerProxy.LockCondition.NoWait, skuId))
            {
                qlm.SetWhId(CommonMethod.GetWhGid(unity));//加锁前设置对应仓库
                qlm.Lock();//申请锁
                // Pick details are gathered across every shipping order in the wave for this SKU,
                // sorted by order ID.
                var Orderids = repo.GetQueryableByQuery<wave_detail>(x => x.WAVE_ID == waveId).Select(x => x.SHIPPING_ORDER_ID).ToList();
                var pickdetails = repo.GetQueryableByQuery<shipping_pick_detail>(x => Orderids.Contains(x.SHIPPING_ORDER_ID) && x.SKU_ID == skuId).OrderBy(x => x.SHIPPING_ORDER_ID).ToList();
                CheckWavePickDetails(pickdetails, waveId, packQTY);
                //拆分装箱
                var pickDetailsDic = GeneratePickDetails(pickdetails, ref packQTY);
                var PickIds = pickDetailsDic.Keys.ToList();
                // Only the pick details that received part of the packed quantity are attached to
                // the container service.
                var pickDetails = pickdetails.Where(x => PickIds.Contains(x.PICK_ID)).ToList();
                TranCommit(() =>
                {
                    //装箱
                    var service = unity.Resolve<ShippingContainerService>();
                    service.SetData(shippingContainerId);
                    // SetData must run before the status check flag, the split pick details and
                    // the attach call, and the commit happens inside TranCommit's transaction.
                    service.IsCheckStatus = true;
                    service.SetPickDetails(pickDetailsDic);
                    service.Attached(pickDetails);
                    unitofWork.Commit(true);
                }, IsolationLevel.ReadCommitted);
            }
        }


        private void CheckWavePickDetails(List<shipping_pick_detail> pickdetails, string WaveId, decimal qty)
        {
            if (pickdetails == null || !pickdetails.Any())
            {
                throw new Exception($"{WaveId}未查找到符合条件的拣货明细");
            }
            // Packable quantity per line is picked plus shipped minus sown; for example 10 picked,
            // 0 shipped and 4 sown leaves 6, so a request for 7 is rejected.
            var packqty = pickdetails.Sum(x => x.PICKED_QTY + x.SHIPPED_QTY - x.SOWING_QTY);
            if (packqty < qty)
            {
                throw new Exception($"波次单{WaveId}物料{pickdetails.FirstOrDefault().SKU_ID}待装箱量大于未装箱量");
            }
        }

        public void CancelShippingContainer(string ShippingContainerId, string isCancel, string isDelete, List<decimal> lineIds)
        {
            // The lock key string is shared with container creation, so cancelling waits on the
            // same key that creating uses for this container.
            using (var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("CreatShippingContainer", ShippingContainerId, null, QuantumLockManagerProxy.LockCondition.NoWait))
            {
                qlm.SetWhId(CommonMethod.GetWhGid(unity));//加锁前设置对应仓库
                // With no line IDs, one lock covers the whole container; otherwise the lock is
                // re-initialised and taken for each container and line ID pair.
                if (lineIds == null || !lineIds.Any())
                {
                    qlm.Lock();//申请锁
                }
                else
                {
                    foreach (var id in lineIds)
                    {
                        qlm.Init(ShippingContainerId, id);
                        qlm.Lock();//申请锁
                    }

                }
                TranCommit(() =>
                {
                    //取消和删除装箱
                    var service = unity.Resolve<ShippingContainerService>();
                    service.SetData(ShippingContainerId);
                    // Both flags are compared to "1" and can both be set, in which case the
                    // container is cancelled before the given lines are deleted.
                    if (isCancel.Equals("1")) service.Cancel();
                    if (isDelete.Equals("1")) service.Delete(lineIds);
                    unitofWork.Commit(true);
                }, IsolationLevel.ReadCommitted);
            }
        }


        public void ModifyContainerSize(string shippingContainerId, decimal length, decimal width, decimal heigth, decimal totalNetWgt, decimal totalGrossWgt, string containerFlag)
        {
            using (var qlm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ModifyContainerSize", shippingContainerId, null, QuantumLockManagerProxy.LockCondition.NoWait))
            {
                qlm.SetWhId(CommonMethod.GetWhGid(unity));//加锁前设置对应仓库
                qlm.Lock();//申请锁
                TranCommit(() =>
                {
                    var service = unity.Resolve<ShippingContainerService>();
                    service.SetData(shippingContainerId);
                    // Dimensions, weights and the container flag are loaded into the service
                    // before ModifyContainerSize applies them.
                    service.Init(length, width, heigth, totalNetWgt, totalGrossWgt, containerFlag);

                    service.ModifyContainerSize();
                    unitofWork.Commit(true);
                }, IsolationLevel.ReadCommitted);
            }
        }
        /// <summary>
        /// The callback runs inside a transaction opened on the unit of work's data context at the
        /// given isolation level, and the transaction is committed only if the callback does not
        /// throw.
        /// </summary>
        private void TranCommit(Action action, IsolationLevel isolationLevel = IsolationLevel.ReadCommitted)
        {
            using (var tran = unitofWork.DataContext.Database.BeginTransaction(isolationLevel))
            {
                try
                {
                    action();
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    // Failures while resetting or rolling back are only logged at debug level, so
                    // the caller receives the exception from the callback.
                    try
                    {
                        //在错误情况下，需要reset，拆分装箱时，DetachAll会缓存  vinv_lot_loc_lpn_cases   进而报64位GUID不能为null
                        unitofWork.Reset();
                        tran.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        LogEx.LogDebug(ex2.Message);
                    }
                    throw ex;
                }

            }
        }


        public void ProcessExecutionBeforeCheck(string orderId, int status)
        {
            // If the receipt has no process rows at all, neither check throws and the step is
            // allowed.
            var processlist = repo.GetByQuery<receipt_process_list>(x => x.RECEIPT_ID == orderId);

            var Process = processlist.FirstOrDefault(x => x.EXECUTE_RPSTEP_SC == status);
            // A status that matches no process row is rejected only when rows exist for the
            // receipt.
            if (Process == null && processlist.Any())
            {
                throw new BusinessException($"{orderId}未找到对应流程".R());
            }
            // Any earlier step by SEQ_NO that is not Complete blocks this step; for example, with
            // steps 1 to 3 and step 1 still open, step 2 is refused.
            if (processlist.Where(x => x.SEQ_NO < Process.SEQ_NO && x.PROCESS_STATUS != ProcessStatus.Complete).Any())
            {
                throw new BusinessException($"{Process?.EXECUTE_RPSTEP_DESCR}流程前存在未执行完的流程".R());
            }
        }




        /// <summary>
        /// 从from到to转移lpn
        /// </summary>
        /// <param name="fromLocId"></param>
        /// <param name="toLocId"></param>
        /// <param name="lpnQty"></param>
        public void CalculateLocLpnQty(string fromLocId, string toLocId, int lpnQty)
        {
            var locids = new List<string> { fromLocId, toLocId };
            // Both the source and target locations are locked before any read, each with the
            // RetyThreeTimes condition.
            using (var qlm = QuantumLockManagerProxy.GetQuantumLockManager("CalculateLocLpnQty"))
            {
                //锁起点和终点货位
                foreach (var item in locids)
                {
                    qlm.Init(item, null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
                    qlm.Lock();
                }
                var srv = unity.Resolve<LocationService>();
                //查询起点货位和终点货位信息
                foreach (var item in locids)
                {
                    // Each location must pass CheckIsValidLoc before its cached data is loaded
                    // through CacheLocInfo.
                    srv.Init(item);
                    srv.CheckIsValidLoc();
                }
                var locsrv = unity.Resolve<CacheLocInfo>();
                locsrv.SetLoc(locids);
                var fromloc = locsrv.GetLoc(fromLocId);
                var toloc = locsrv.GetLoc(toLocId);
                //检验货位
                if (fromloc.LOCATION_UDF7.ConvertString2Decimal() - lpnQty < 0)
                {
                    throw new BusinessException(("起点货位" + fromloc.LOC + "货位用途必须为【集货位】或【箱/件拣货货位】！").R());
                }
                // The target's count plus lpnQty must not exceed MAX_LPN_QTY; with a count of 4,
                // lpnQty 2 and a limit of 5, the total of 6 is refused.
                if (toloc.LOCATION_UDF7.ConvertString2Decimal() + lpnQty > toloc.MAX_LPN_QTY)
                {
                    throw new BusinessException(("目标货位" + toloc.LOC + "空托盘已达上限，不可再选择！").R());
                }
                //批量修改货位空托盘数量
                UnitOfWorkWrap.BatchUpdate<location>(new QueryModel { Items = new List<ConditionItem> { new ConditionItem { Field = "LOC", Value = fromloc.LOC } } }, new location()
                {
                    LOCATION_UDF7 = (fromloc.LOCATION_UDF7.ConvertString2Decimal() - lpnQty).ToString(),
                });
                UnitOfWorkWrap.BatchUpdate<location>(new QueryModel { Items = new List<ConditionItem> { new ConditionItem { Field = "LOC", Value = toloc.LOC } } }, new location()
                {
                    LOCATION_UDF7 = (toloc.LOCATION_UDF7.ConvertString2Decimal() + lpnQty).ToString(),
                });
                // Both batch updates are committed together here while the location locks are
                // still held.
                this.Commit();
            }
        }
        private void CheckUserIsHavePickingStation()
        {
            // The picking station is read from the logged-in user's USERINFO_UDF1 field, and an
            // empty value raises a business error.
            if (LoginUser.USERINFO_UDF1.IsNullOrEmpty())
            {
                throw new BusinessException("当前登录用户未维护拣选站".R());
            }
        }
    }
}
