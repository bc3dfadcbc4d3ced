/*
 * Handles the return step for a pallet after picking. A pallet that still holds stock goes back
 * either to the physical location it was picked from or to a newly suggested one, which may also
 * create and allocate an inventory move. An empty pallet instead becomes an "EmptyTray" task on
 * equipment of type "90". The cached fields orignalLoc, lpnInvs and returnLoc persist between
 * calls until Reset clears them; invMoveId is set by each GetReLoc call. HasTask sets LpnId,
 * GetReturnLoc validates and chooses the location, and SendDeviceTask then sends the task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.BasicData;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.WES.LpnReturnLoc
{
    public class LpnPickedReturnLoc : LpnReturnLocBase
    {
        private InvMoveServiceNew invMoveService;
        private InvFunction invFunction;
        private string returnLoc;
        private string orignalLoc;
        private string lpnTrayLoc;
        private bool hasTask;

        private List<vinventory> lpnInvs;
        private string invMoveId;

        public LpnPickedReturnLoc(IWmsWorkContext unity, InvFunction invFunction, Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo,
            ILocationManager locationService, InvMoveServiceNew invMoveService)
            : base(unity, repo, locationService)
        {
            this.invMoveService = invMoveService;
            // Auto-commit on the move service is switched off here, before
            // GenerateInvMoveAndAllocate can generate any move.
            invMoveService.SetAutoCommit(false);
            this.invFunction = invFunction;
        }

        public override LpnReturnLocType Type
        {
            get { return LpnReturnLocType.Pick; }
        }

        /// <summary>
        /// On first read this loads the pallet's stock at its original picked location, then keeps
        /// it until Reset. If no picked location exists, the location passed in is null.
        /// </summary>
        public List<vinventory> LpnInvs
        {
            get { return lpnInvs ?? (lpnInvs = GetLpnInvs(GetLpnOrginalLoc(LpnId))); }
        }

        /// <summary>
        /// The checks run in order: a cached returnLoc, then stock still at the original picked
        /// location, then an empty pallet. The first one that holds returns true.
        /// </summary>
        public override bool HasTask(string lpnId)
        {
            LpnId = lpnId;
            hasTask = false;
            if (!string.IsNullOrEmpty(returnLoc))
            {
                return true;
            }

            var loc = GetLpnOrginalLoc(lpnId);
            if (HasReturnLocTask(loc))
            {
                return true;
            }

            if (HasEmptyTrayTask())
            {
                return true;
            }

            return hasTask;
        }

        /// <summary>
        /// A null or empty location gives false without running a stock query.
        /// </summary>
        private bool HasReturnLocTask(string loc)
        {
            var hasTask = false;
            if (!string.IsNullOrEmpty(loc))
            {
                hasTask = LpnHasInv(loc);
            }

            return hasTask;
        }

        private bool HasEmptyTrayTask()
        {
            return LpnIsEmpty;
        }

        protected override void Reset()
        {
            hasTask = false;
            returnLoc = null;
            orignalLoc = null;
            lpnInvs = null;
            lpnTrayLoc = null;
        }

        /// <summary>
        /// LpnIsEmpty runs a fresh query on every read, so this branch and the one in
        /// SendDeviceTask are decided separately.
        /// </summary>
        protected override string GetReturnLoc()
        {
            if (LpnIsEmpty)
            {
                return GetEmptyTrayLoc();
            }

            return GetReLoc();
        }

        private string GetEmptyTrayLoc()
        {
            CheckCanEmptyTrayLoc();
            // "STAGE" is replaced only when Options.Passage is set and that passage record has a
            // non-null PUTAWAY_PORT_LOC. Each read of Passage reloads the record.
            var returnLoc = "STAGE"; //空托盘回库,缺省放到这里
            if (Options.Passage.HasValue)
            {
                if (Passage?.PUTAWAY_PORT_LOC != null)
                {
                    returnLoc = Passage?.PUTAWAY_PORT_LOC;
                }
            }

            return returnLoc;
        }

        private void CheckCanEmptyTrayLoc()
        {
            // The unfinished-task check is skipped while hasTask is true.
            if (hasTask)
            {
                return;
            }

            CheckLpnHasProcessingTask(LpnId);
        }

        /// <summary>
        /// The checks run first and then the location is chosen. Any move is created to that
        /// location, and its id, or null, later becomes ORDER_ID on the device task.
        /// </summary>
        private string GetReLoc()
        {
            CheckCanReturnLoc();
            var loc = GetLoc();
            invMoveId = GenerateInvMoveAndAllocate(loc);
            return loc;
        }

        private void CheckCanReturnLoc()
        {
            if (hasTask)
            {
                return;
            }

            // The checks run in this order: open stockup details, an original picked location,
            // stock at it, and no unfinished device task. The first one that fails throws.
            CheckIsExistsOpenStockDetails(LpnId);
            var loc = GetLpnOrginalLoc(LpnId);
            CheckHasLoc(loc);
            CheckIpnHasInv(loc);
            CheckLpnHasProcessingTask(LpnId);
        }

        public override string SendDeviceTask()
        {
            if (LpnIsEmpty)
            {
                // For an empty pallet, the target is where its latest device task went. The method
                // throws if that location is missing and sends no task.
                lpnTrayLoc = GetLpnEmptyTrayLoc();
                CheckHasEmptyTrayLoc();
                return SendEmptyTrayDeviceTask();
            }

            // For a loaded pallet, the stock status is updated before the ReturnLoc task is sent.
            UpdateLpnStockStatus(LpnLocationNew.Stockup);
            return SendReturnLocDeviceTask();
        }

        private string SendReturnLocDeviceTask()
        {
            var deviceTaskType = "ReturnLoc";
            var deviceTask = GetDeviceInteractiveTask(Module.LpnReturnLoc, deviceTaskType);
            var details = deviceTask.GenerateTaskDetailDto(LpnInvs, new InvKey()
            {
                LOC = LpnReturnLoc
            });
            SetLoc(details);
            deviceTask.SendTask(deviceTaskType, new DeviceTaskDTO()
            {
                ORDER_ID = invMoveId,
                PUTAWAY_PORT_LOC = Options.PutawayPortLoc,
                DEVICE_TASK_TYPE = "BackLoc"
            }, details);
            return deviceTask.DeviceInteractiveTaskId;
        }

        private string SendEmptyTrayDeviceTask()
        {
            // An empty tray is sent as a single lpn row of quantity 1, positioned at LpnReturnLoc
            // and keyed to the chosen equipment's DEVICE_LOC.
            var qty = 1;
            var deviceTaskType = "EmptyTray";
            var deviceTask =
                GetDeviceInteractiveTask(Module.EmptyTray, deviceTaskType, lpnTrayLoc, BuildEquipmentConditions());
            var details = deviceTask.GenerateTaskDetailDto(new List<lpn>()
            {
                new lpn()
                {
                    LPN_ID = LpnId,
                    INV_QTY = qty,
                    PALLET_POSITION = LpnReturnLoc,
                }
            }, new InvKey()
            {
                LOC = deviceTask.Equipment.DEVICE_LOC
            });
            deviceTask.SetDefaultRule(new device_task_rule_detail
            {
                //IO类型的电控没有续传这个概念，所以这块要写死发送模式
                TASK_PUSH_MODE = TaskPushMode.Single.OrdinalCode(),
                TASK_ISSUED_MODE = TaskIssuedMode.Single.OrdinalCode(),
                TASK_EXECUTE_MODE = TaskExecuteMode.Single.OrdinalCode()
            });
            deviceTask.SendTask(deviceTaskType, new DeviceTaskDTO(), details);
            return deviceTask.DeviceInteractiveTaskId;
        }


        /// <summary>
        /// This selects equipment with EQUIPMENT_TYPE "90" whose DEVICE_LOC is neither empty nor
        /// null.
        /// </summary>
        protected QueryModel BuildEquipmentConditions()
        {
            var query = new QueryModel();
            query.Items.Add(new ConditionItem()
            {
                Field = "EQUIPMENT_TYPE",
                Value = "90",
                Method = QueryMethod.Equal
            });
            query.Items.Add(new ConditionItem()
            {
                Field = "DEVICE_LOC",
                Value = new[] {"", null},
                Method = QueryMethod.NotIn
            });
            return query;
        }

        private void CheckHasEmptyTrayLoc()
        {
            if (string.IsNullOrEmpty(lpnTrayLoc))
            {
                throw new BusinessException(string.Format(C.R("托盘[{0}]最近的一次任务货位不存在"), LpnId));
            }
        }

        private passage Passage
        {
            get { return repo.GetByID<passage>(Options.Passage.Value); }
        }

        private void SetLoc(List<SCM.WMS7.DTO.Api.DeviceTaskDetailDTO> details)
        {
            // Every detail gets the same LOC, the physical location of the original picked
            // location, whatever location key the details were generated with.
            var lpnloc = GetPhysicsLoc(LpnId, orignalLoc);
            foreach (var deviceTaskDetailDto in details)
            {
                deviceTaskDetailDto.LOC = lpnloc;
            }
        }

        private string GetLoc()
        {
            // With IsReturnOrginalLoc false, gray-box mode recomputes the location and creates no
            // move. Outside gray-box mode, untouched stock recomputes the location and creates a
            // move. In every other case the pallet returns to its original physical location with
            // no move.
            if (IsNeedMoveNewLoc())
            {
                returnLoc = CalcSuggestLoc();
                CheckSameSystemVirtualLoc(returnLoc, orignalLoc);
            }
            else
            {
                returnLoc = GetPhysicsLoc(LpnId, GetLpnOrginalLoc(LpnId));
            }

            return returnLoc;
        }

        private void CheckSameSystemVirtualLoc(string returnLoc, string orignalLoc)
        {
            // This check runs only in gray-box mode: the suggested and original locations must
            // belong to the same virtual location for this pallet.
            if (locationService.IsGrayBoxMode &&
                !locationService.IsSameVirtualLoc(LpnId, returnLoc, orignalLoc))
            {
                throw new BusinessException(string.Format(C.R("托盘[{0}]拣货回库建议货位[{1}]和原货位[{2}]不属于相同的虚拟货位"),
                    LpnId, returnLoc, orignalLoc));
            }
        }

        /// <summary>
        /// 重新计算建议货位
        /// </summary>
        /// <returns></returns>
        private bool IsNeedMoveNewLoc()
        {
            return !Options.IsReturnOrginalLoc && (locationService.IsGrayBoxMode || IsLpnInvNoUsed());
        }

        /// <summary>
        /// 是否需要创建库位移动单
        /// </summary>
        /// <returns></returns>
        private bool IsNeedCreateInvMove()
        {
            return !Options.IsReturnOrginalLoc && (!locationService.IsGrayBoxMode && IsLpnInvNoUsed());
        }

        /// <summary>
        /// 库存是否均未被使用
        /// </summary>
        /// <returns></returns>
        private bool IsLpnInvNoUsed()
        {
            // Rows (10 on hand, 10 available) and (5, 5) give true, while a row of 10 with 8
            // available gives false. An empty list also gives true.
            return !LpnInvs.Any(n => n.INV_QTY != n.AVAILABLE_QTY);
        }

        private string CalcSuggestLoc()
        {
            //如果有存在多个sku需要创建多个库位移动单,目前这种情况不存在
            //如果订单没有分配库存,这里获取不到库存
            var skuId = LpnInvs.First().SKU_ID;
            var skuInvs = LpnInvs.Where(n => n.SKU_ID == skuId).ToList();
            var invmove = AutoMapperTool.Map<vinventory, inv_move_detail>(skuInvs.First());
            invmove.MOVE_QTY = skuInvs.Sum(n => n.INV_QTY);
            string loc;
            if (Options.Passage.HasValue)
            {
                //构造区域条件,并匹配普通库存的条件,如果过滤后没有建议货位将进行降级处理
                var filter = BuildLocationConditions();
                try
                {
                    loc = invFunction.CalcInvMoveSuggestLoc(invmove, filter);
                }
                catch (BusinessException e) when (IsAllowRevertCondition && e.MesssageCode == "PT000001")
                {
                    RevertCondition(filter);
                    loc = invFunction.CalcInvMoveSuggestLoc(invmove, filter);
                }
            }
            else
            {
                loc = invFunction.CalcInvMoveSuggestLoc(invmove);
            }

            return loc;
        }

        private string GenerateInvMoveAndAllocate(string toLoc)
        {
            //虚拟货位模式不需要创建
            //库区配置不支持拣货回库,不需要创建
            if (!IsNeedCreateInvMove())
            {
                // A null result leaves invMoveId null, so the device task is sent without an order
                // id.
                return null;
            }

            // The owner comes from the first stock row. The move is typed "Normal" with mode
            // "STMove", and every pallet row moves to toLoc.
            var inv = LpnInvs.First();
            var invMoveDTO = new InvMoveDTO()
            {
                ownerid = inv.OWNER_ID,
                moveTypeSc = "Normal",
                moveModeSc = "STMove"
            };
            var movedata = invMoveService.GenerateByInvs(invMoveDTO, LpnInvs, new InvKey()
            {
                LOC = toLoc
            });
            return invMoveService.CreateAndOneClickAllocate(movedata.Item1, movedata.Item2);
        }

        /// <summary>
        /// 检查是否存在未完成的出库备货单
        /// </summary>
        /// <param name="lpnId"></param>
        private void CheckIsExistsOpenStockDetails(string lpnId)
        {
            // Any stockup detail still in New status for this pallet blocks the return.
            if (repo.GetQueryableByQuery<shipping_stockup_detail>(
                    n => n.LPN_ID == lpnId && n.STOCKUP_STATUS_SC == OrderStockupStatus.New,
                    false).Count() > 0)
            {
                throw new BusinessException(string.Format(C.R("托盘[{0}]存在开放状态的备货明细"), LpnId));
            }
        }

        private string GetLpnOrginalLoc(string lpnId)
        {
            // Only a non-empty result is cached, so a pallet without a picked line is queried
            // again on every call. The query has no ordering, so whichever picked row it returns
            // first supplies LOC.
            if (!string.IsNullOrEmpty(orignalLoc))
            {
                return orignalLoc;
            }

            orignalLoc = repo.GetQueryableByQuery<shipping_pick_detail>(
                    n => n.LPN_ID == lpnId && n.ORDER_STATUS_SC == OrderStatus.Picked,
                    false)
                .Select(n => n.LOC)
                .FirstOrDefault();
            return orignalLoc;
        }

        private void CheckHasLoc(string loc)
        {
            if (string.IsNullOrEmpty(loc))
            {
                throw new BusinessException(string.Format(C.R("托盘[{0}]没有拣货回库的任务"), LpnId));
            }
        }

        /// <summary>
        /// The pallet has stock at the location.
        /// </summary>
        private bool LpnHasInv(string loc)
        {
            return repo.GetQueryableByQuery<vinventory>(n => n.LPN_ID == LpnId && n.LOC == loc && n.INV_QTY > 0, false).Any();
        }

        /// <summary>
        /// The pallet holds no stock anywhere, so it goes back as an empty tray.
        /// </summary>
        private bool LpnIsEmpty
        {
            get { return !repo.GetQueryableByQuery<vinventory>(n => n.LPN_ID == LpnId && n.INV_QTY > 0, false).Any(); }
        }

        /// <summary>
        /// Throws when a device task line of the pallet is neither succeeded nor cancelled.
        /// </summary>
        private void CheckLpnHasProcessingTask(string lpnId)
        {
            // Statuses are compared by ordinal. Any status other than succeeded or cancelled
            // counts as unfinished, and the first such task's id is shown in the message.
            int succeed = DeviceExcuteStatus.Succeed.Ordinal();
            int cancelled = DeviceExcuteStatus.Cancelled.Ordinal();
            string taskId = repo.GetQueryableByQuery<device_interactive_task_detail>(
                    n => n.LPN_ID == lpnId && n.EXECUTE_STATUS != succeed && n.EXECUTE_STATUS != cancelled, false)
                .Select(n => n.DEVICE_INTERACTIVE_TASK_ID)
                .FirstOrDefault();
            if (!string.IsNullOrEmpty(taskId))
            {
                throw new BusinessException(string.Format(C.R("托盘[{0}]存在未完成的设备任务[{1}]"), lpnId, taskId));
            }
        }

        /// <summary>
        /// Where the pallet's most recent device task took it.
        /// </summary>
        private string GetLpnEmptyTrayLoc()
        {
            // The TO_LOC of the task line with the latest CREATED_DATE wins. A pallet with no task
            // lines gives null, which CheckHasEmptyTrayLoc rejects.
            return repo.GetQueryableByQuery<device_interactive_task_detail>(n => n.LPN_ID == LpnId, false)
                .OrderByDescending(n => n.CREATED_DATE)
                .Select(n => n.TO_LOC)
                .FirstOrDefault();
        }

        private void CheckIpnHasInv(string loc)
        {
            // This is checked against the original picked location only, not against stock
            // elsewhere.
            if (!LpnHasInv(loc))
            {
                throw new BusinessException(string.Format(C.R("托盘[{0}]货位无库存,不需要回库"), LpnId));
            }
        }
    }
}
