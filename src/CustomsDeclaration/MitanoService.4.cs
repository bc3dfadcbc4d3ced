/*
 * Resolves a scanned pallet or case ID to a pallet and turns it into a device interactive task,
 * either for putaway or for an inventory move. PutWayNew chooses the path from the pallet's latest
 * putaway detail. With no putaway history, or a finished putaway, it moves the stock. A putaway
 * still in processing is rejected, and a new putaway is sent as a putaway task with automatic
 * commits held until the end. GenerateMoveTaskByInvtoryinfoNew turns inventory rows into move
 * details aimed at the pallet position. Both paths go through SendTask, which resolves a task
 * handler by module name, sends the details and returns the created task with its details.
 */
using Newtonsoft.Json;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.Core.Json;
using Quantum.Framework.DataType;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Types;
using Quantum.FrameWorkCore.Utils;
using Quantum.FrameWorkCore.Utils.Collections;
using SCM.Contract.Common;
using SCM.Contract.RoleManage;
using SCM.Contract.RoleManage.IService;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService.ICustomsDeclaration;
using SCM.Contract.WebWork;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.HHTModule;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Authority;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.HHTModule;
using SCM.WMS7.Service.Common.WebAPI;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using SCM.Contract.Configration.IService;
using Quantum.FrameWorkCore.Utils.XLS;
using SCM.WMS7.Service.Common.BarCode;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 服务实现类
    /// </summary>
    public partial class MitanoService : BaseService, IMitanoService
    {

        /// <summary>
        /// If the value is not an LPN with a processing putaway detail, it is treated as a case ID.
        /// Example: scanning case "C1" whose processing detail sits on pallet "P1" returns "P1"; if
        /// neither matches, the result is null.
        /// </summary>
        public string GetActualLpn(string Lpn)
        {
            string actualLpn = Lpn;//实际托盘
            var putawayDetails = _repo.GetByQuery<putaway_detail>(d => d.LPN_ID == actualLpn && d.PT_STATUS_SC == PutawayStatus.Processing);

            if (putawayDetails == null || putawayDetails.Count == 0)
            {
                var caseDetails = _repo.GetByQuery<putaway_detail>(d => d.CASE_ID == actualLpn && d.PT_STATUS_SC == PutawayStatus.Processing);

                actualLpn = caseDetails.FirstOrDefault()?.LPN_ID;
            }

            return actualLpn;
        }

        /// <summary>
        /// 托盘上架优化版新版
        /// </summary>
        /// <param name="LpnId"></param>
        /// <returns></returns>
        public object PutWayNew(string LpnId, int module)
        {
            // From here LpnId may be null when neither the pallet nor the case lookup found a
            // processing putaway detail.
            LpnId = GetActualLpn(LpnId);//获取实际托盘

            // Only the most recently created putaway detail for the pallet decides which branch
            // runs below.
            var receipt = _repo.GetQueryableByQuery<putaway_detail>(q => q.LPN_ID == LpnId).OrderByDescending(o => o.CREATED_DATE).FirstOrDefault();
            if (receipt == null)
            {
                var get = _repo.GetByQuery<vinventory>(d => d.LPN_ID == LpnId && d.AVAILABLE_QTY > 0, true, true);

                if (get == null || get.Count == 0)
                {
                    throw new Exception("托盘:" + LpnId + "未查询到上架信息库存信息,请检查!");
                }

                // No putaway record at all, so the pallet's available stock is moved instead.
                return GenerateMoveTaskByInvtoryinfoNew(get, LpnId);
            }

            var receiptId = receipt.RECEIPT_ID;

            // Tasks are matched on either source or target LPN; taskdetails2 keeps only those
            // belonging to this receipt.
            var taskdetails = _repo.GetByQuery<device_interactive_task_detail>(d => d.LPN_ID == LpnId || d.TO_LPN_ID == LpnId);

            var taskdetails2 = taskdetails.Where(d => d.ORDER_ID == receiptId).ToList();
            // A processing putaway has already been sent, so this branch always throws, naming the
            // existing task when one is found.
            if (receipt.PT_STATUS_SC == PutawayStatus.Processing)
            {
                if (taskdetails2 != null && taskdetails2.Any())
                {
                    throw new BusinessException("LPN" + LpnId + "已经有对应的任务" + taskdetails2.First().DEVICE_INTERACTIVE_TASK_ID + "!");
                }
                else
                {
                    throw new BusinessException("LPN" + LpnId + "没有有对应的任务!");
                }
            }
            ////任务未下发调用WCS下发
            if (receipt.PT_STATUS_SC == PutawayStatus.New)
            {
                // Register must run before GetOrder and GenetatePutawayTaskDetails read the cached
                // receipt data.
                var orderData = _unity.Resolve<CacheReceiptRelatedData>();
                //阻止自动提交   
                _unitOfWorkWrap.ProhibitCommit();

                orderData.Register(receiptId);
                //生成上架任务对象
                var details = GenetatePutawayTaskDetails(orderData, taskdetails2, receipt);
                // Module 1 blanks the target location both in the task details and in the returned
                // TO_LOC.
                if (module == 1)
                {
                    details.ForEach(d =>
                    {
                        d.TO_LOC = "";
                    });
                }
                LogEx.LogInfo("上架开始生成WCS任务");
                var dic = SendTask<receipt, putaway_task_detail>(new DeviceInteractiveTaskRequestDTO
                {
                    Operation = Module.Putaway.ToString(),
                    Options = new DeviceInteractiveTaskOptions()
                    {

                    }
                }, Module.Putaway.ToString(), orderData.GetOrder(), details);
                LogEx.LogInfo("上架生成WCS任务成功");

                var skuUdf = _cacheOwnerInfo.GetSkuUdf(receipt.OWNER_ID, receipt.SKU_ID);
                // SendTask returns a single entry; its first detail is the one reported back and
                // marked started.
                var first = dic.First();
                
                var task = first.Key;
                var value = first.Value;
                var firstLatticeTask = first.Value.First();
                firstLatticeTask.EXECUTE_STATUS = (int)DeviceExcuteStatus.LatticeStarted;
                // Lifts the hold set by ProhibitCommit so this Commit can save the task work from
                // SendTask together with the status change above.
                _unitOfWorkWrap.ResetCommit();
                _unitOfWorkWrap.Commit();

                return new
                {
                    task.DEVICE_INTERACTIVE_TASK_ID,
                    receipt.LPN_ID,
                    task.PRIORITY,
                    receipt.LOC,
                    TO_LOC = module == 1 ? "" : details.First().TO_LOC,
                    receipt.SKU_ID,
                    receipt.LOT_ATTR05,
                    receipt.PUTAWAY_QTY,
                    skuUdf?.SKU_UDF10,
                    DETAIL_ID = firstLatticeTask?.DETAIL_ID,
                    ORDER_ID = receipt.RECEIPT_ID,
                    SKU_NAME = receipt.SKU_NAME
                };
            }
            else
            {
                // Only details with EXECUTE_STATUS 10 whose task belongs to the InvMove module
                // block a new move.
                var taskdetails3 = taskdetails.Where(d => d.EXECUTE_STATUS == 10).ToList();
                if (taskdetails3 != null && taskdetails3.Count > 0)
                {
                    var taskids = taskdetails3.Select(d => d.DEVICE_INTERACTIVE_TASK_ID).Distinct();
                    var task = _repo.Get<device_interactive_task>(d => taskids.Contains(d.DEVICE_INTERACTIVE_TASK_ID) && d.MODULE == nameof(Module.InvMove));
                    if (task != null)
                    {
                        throw new BusinessException("LPN" + LpnId + "已经有对应的任务" + task.DEVICE_INTERACTIVE_TASK_ID + "!");
                    }
                }

                // INV_QTY > 0 keeps held stock too, unlike the AVAILABLE_QTY filter further down.
                var invtorys = _repo.GetByQuery<vinventory>(d => d.LPN_ID == LpnId && d.INV_QTY > 0);//获取可下发移位任务的库存数据

                // A new pick detail on this pallet means stock is still waiting to be picked.
                bool isIQC = _repo.GetQueryableByQuery<shipping_pick_detail>(x => x.LPN_ID == LpnId && x.ORDER_STATUS_SC == OrderStatus.New).Any();//是否生成拣货任务

                bool isIQC2 = _repo.GetQueryableByQuery<inv_hold>(x => x.LPN_ID == LpnId && x.HOLD_STATUS_SC == HoldStatus.Hold && x.HOLD_REASON_SC == "Invcount").Any();
                // Looks for a row that is fully held, for example AVAILABLE_QTY 0 and HOLD_QTY 5.
                var data = invtorys.FirstOrDefault(x => x.AVAILABLE_QTY == 0 && x.HOLD_QTY > 0);
                //如果没有拆单未拣货也执行盘点
                if (data != null && !isIQC && isIQC2)
                {
                    // With no pending pick and an active count hold, only the held quantity is
                    // moved, e.g. 5 in the example above.
                    return GenerateMoveTaskByInvtoryinfoNew(new List<vinventory>() { data }, LpnId, data.HOLD_QTY);
                }
                //盘点下架
                invtorys = invtorys.Where(x => x.AVAILABLE_QTY > 0).ToList();

                // Checked after the count case, so a pallet with only held stock and no count hold
                // ends here.
                if (invtorys == null || invtorys.Count == 0)
                {
                    throw new Exception("托盘:" + LpnId + "未查询到库存信息,请检查!");
                }

                // A pending pick rejects the move even when available stock exists.
                if (isIQC)
                {
                    throw new BusinessException("托盘" + LpnId + "未拣货");
                }

                return GenerateMoveTaskByInvtoryinfoNew(invtorys, LpnId);
            }
        }

        /// <summary>
        /// 根据库存明细结果集生成移位详情信息
        /// </summary>
        /// <param name="invtorys">库存信息</param>
        /// <returns></returns>
        private List<inv_move_detail> GenetateMoveDetailByInvDatas(List<vinventory> invtorys, lpn lpnData, decimal? moveQty = null)
        {
            // One move detail per inventory row, all with LINE_ID 1 and MOVE_ID set to the pallet.
            // The target is the pallet's PALLET_POSITION, null when no lpn record exists. A
            // non-null moveQty replaces AVAILABLE_QTY on every row.
            return invtorys.Select(d =>
                    new inv_move_detail
                    {
                        MOVE_ID = d.LPN_ID,
                        SKU_ID = d.SKU_ID,
                        SKU_NAME = d.SKU_NAME,
                        LOC = d.LOC,
                        OWNER_ID = d.OWNER_ID,
                        TO_LOC = lpnData?.PALLET_POSITION,
                        LPN_ID = d.LPN_ID,
                        CASE_ID = d.CASE_ID,
                        TO_LPN_ID = d.LPN_ID,
                        TO_CASE_ID = d.CASE_ID,
                        MOVE_QTY = moveQty != null ? moveQty : d.AVAILABLE_QTY,
                        LINE_ID = 1
                    }).ToList();
        }

        /// <summary>
        /// 根据库存数据生成移位任务
        /// </summary>
        /// <param name="invtorys">库存</param>
        /// <returns></returns>
        public object GenerateMoveTaskByInvtoryinfoNew(List<vinventory> invtorys, string lpn, decimal? moveQty = null)
        {
            // May be null; TO_LOC in the details and in the result is then null.
            var lpnData = _repo.Get<lpn>(d => d.LPN_ID == lpn);//托盘数据

            // The first row's location stands for the whole pallet; an empty list makes First
            // throw.
            var invData = invtorys.First();
            var loc = invData.LOC;
            // Register must come before GetLocation, which reads the registered location.
            _cacheLocationData.Register(loc);
            var location = _cacheLocationData.GetLocation();
            if (location!=null && location.ZONE_ID == "DOCK")
            {
                throw new Exception("托盘:" + lpn + "所在储区为DOCK,不能进行移动!");
            }

            LogEx.LogInfo("移动开始生成WCS任务");
            //库存明细数据生成移位详情
            var moveTaskDetails = GenetateMoveDetailByInvDatas(invtorys, lpnData, moveQty);

            // The master here is the MOVE_ID string, so the receipt-reuse check in SendTask does
            // not apply.
            var dic = SendTask<string, inv_move_detail>(new DeviceInteractiveTaskRequestDTO
            {
                Operation = Module.Outaway.ToString(),
                Options = new DeviceInteractiveTaskOptions()
                {

                }
            }, Module.InvMove.ToString(), moveTaskDetails.First().MOVE_ID, moveTaskDetails);
            LogEx.LogInfo("移动开始生成WCS任务");

            if (dic.Any())
            {
                var skuUdf = _cacheOwnerInfo.GetSkuUdf(invData.OWNER_ID, invData.SKU_ID);
                var moveTask = dic.First().Key;
                var moveTaskDetail = dic.First().Value.First();

                // Fields come from the first inventory row, and AVAILABLE_QTY is reported even
                // when a moveQty override was used.
                return new
                {
                    moveTask.DEVICE_INTERACTIVE_TASK_ID,
                    invData.LPN_ID,
                    moveTask.PRIORITY,
                    invData.LOC,
                    TO_LOC = lpnData?.PALLET_POSITION,
                    invData.SKU_ID,
                    invData.LOT_ATTR05,
                    invData.AVAILABLE_QTY,
                    skuUdf?.SKU_UDF10,
                    DETAIL_ID = moveTaskDetail?.DETAIL_ID,
                    ORDER_ID = "",
                    SKU_NAME = invData.SKU_NAME
                };
            }
            else
            {
                throw new Exception("托盘:" + lpn + "生成任务失败!");
            }
        }

        /// <summary>
        /// 创建WCS任务
        /// </summary>
        /// <typeparam name="T1">单据头类型</typeparam>
        /// <typeparam name="T2">单据明细类型</typeparam>
        /// <param name="request">调用WCS任务参数</param>
        /// <param name="module">调用的模块</param>
        /// <param name="master">单据头</param>
        /// <param name="details">单据明细</param>
        /// <returns></returns>
        public Dictionary<device_interactive_task, List<device_interactive_task_detail>> SendTask<T1, T2>(DeviceInteractiveTaskRequestDTO request, string module, T1 master, List<T2> details)
        {
            var dic = new Dictionary<device_interactive_task, List<device_interactive_task_detail>>();

            // The handler is resolved by the module name, so putaway and move use different
            // registrations.
            var ditask = _unity.Resolve<DeviceInteractiveTaskBase>(module);
            //单据头数据类型为单据头类型
            if (master.GetType().BaseType.Name == typeof(receipt).Name)
            {
                var receiptId = (master as receipt).RECEIPT_ID;
                // An existing task for the same receipt is reused, so new details are attached to
                // it rather than creating a second task.
                var task = _repo.Get<device_interactive_task>(d => d.ORDER_ID == receiptId);
                if (task != null)
                {
                    ditask.UsingTask(task);
                }
            }
            // Task info must be registered before SendTask, which uses the operation and options
            // set here.
            ditask.RegisterTaskInfo(request.Operation, request.Options);
            ditask.SendTask<T1, List<T2>>(request.Operation, master, details);
            // Task and TaskDetails are captured before ResetToForNewTask clears the handler for
            // the next task.
            dic.Add(ditask.Task, ditask.TaskDetails);
            ditask.ResetToForNewTask();
            // When a caller has called ProhibitCommit, as PutWayNew does, saving waits for that
            // caller's own Commit.
            _unitOfWorkWrap.Commit();

            return dic;
        }
    }
}
