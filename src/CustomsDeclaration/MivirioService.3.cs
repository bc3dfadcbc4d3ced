/*
 * Checks and launches device tasks for allocated tally moves and for dense-storage inventory
 * counts, finds the nearest empty same-row temporary location, and offers two shipping helpers.
 * The count flow keeps its state in class fields. InitInvCount stores the count id, detail type
 * and put-down port and prepares mivirioCommonProcess. InitInvMoveProcess builds invCountProcess
 * from those fields, and SetNeedMoveInv fills needMoveInv. BuildDeviceTaskRequest and
 * MoveInvToNewLoc read all of these, so that order must be kept. Both launch paths call
 * UnitOfWorkWrap.ProhibitCommit before the device-task service and end with
 * AppServiceCommon.Commit.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.CustomsDeclaration.Mivirio;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.CustomsDeclaration.Mivirio;
using SCM.WMS7.Service.CustomsDeclaration.Mivirio.InvCount;
using SCM.WMS7.Service.CustomsDeclaration.Mivirio.InvMove;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor.InvMove;


namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MivirioService : BaseService, IMivirioService, IAppService
    {
        #region 理货移动单下发设备任务
        /// <summary>
        /// Launches one Move device task for a tally move, only if the move is Allocated, its type
        /// is "TallingMove" and MOVE_UDF9 is still empty.
        /// </summary>
        public void CreateWesInvMoveTask(string moveId)
        {
            var invMove = _repo.GetByID<inv_move>(moveId);
            if (invMove.MOVE_STATUS_SC != InvMoveStatus.Allocated)
            {
                throw new BusinessException($"移动单{moveId}未分配，无法下发任务");
            }
            if (invMove.MOVE_TYPE_SC != "TallingMove")
            {
                throw new BusinessException($"移动单{moveId}移动类型非理货移动，无法下发任务");
            }
            // MOVE_UDF9 is the already-launched marker: it is set to "Y" after the launch below,
            // so a second call for the same move stops here.
            if (!string.IsNullOrEmpty(invMove.MOVE_UDF9))
            {
                throw new BusinessException($"移动单{moveId}已生成设备任务，无法重复生成");
            }
            // Only pick details with a real LPN (neither empty nor "N/A") that are still New are
            // used, and at least one must exist.
            var invMoveAllocates = _repo.GetByQuery<inv_move_pick_detail>(p => p.MOVE_ID == moveId && !string.IsNullOrEmpty(p.LPN_ID) && p.LPN_ID != "N/A" && p.MOVE_STATUS_SC == InvMoveStatus.New);
            if (invMoveAllocates.IsEmpty())
            {
                throw new BusinessException($"移动单{moveId}未找到分配明细");
            }
            // Details not yet flagged IS_CREATE_DEVICE_TASK = "Y" are flagged and committed on
            // their own, ahead of the launch.
            if (invMoveAllocates.Any(x=>x.IS_CREATE_DEVICE_TASK != "Y"))
            {
                invMoveAllocates.Where(x => x.IS_CREATE_DEVICE_TASK != "Y").ForEach(x =>
                {
                    x.IS_CREATE_DEVICE_TASK = "Y";
                });
                _unitofWork.Commit();
            }
            var request = new DeviceInteractiveTaskRequestDTO()
            {
                Options = new DeviceInteractiveTaskOptions()
                {
                    OrderId = moveId,
                    TaskType = "Move",
                    Udf = new UDFSettingDTO() { UDF1 = moveId },
                    EquipmentCode = EquipmentCode.TallyingMove
                }
            };
            var svc = _unity.Resolve<DeviceTaskAppService>();
            // ProhibitCommit precedes the launch, and the MOVE_UDF9 marker is set only once the
            // launch returns; AppServiceCommon.Commit then stores the result.
            UnitOfWorkWrap.ProhibitCommit();
            svc.LaunchInvMoveAllocateDeviceTask(request);
            invMove.MOVE_UDF9 = "Y";
            AppServiceCommon.Commit(this);
        }
        #endregion
        #region 设备密集库需求

        /// <summary>
        /// 密集库管理
        /// 根据出发点获取临时货位
        /// 临时货位与出发点同行、无库存，且距离当前出发点最近
        /// 则返回该临时货位
        /// </summary>
        public string GetTempLoc(string zoneId, string orginalLoc, string exceptionLocs)
        {
            // CheckZoneLoc runs before the lookup, so a malformed code fails with its own message
            // even when the location does not exist.
            CheckZoneLoc(zoneId, orginalLoc);
            var currentLoc = _repo.GetByID<location>(orginalLoc);
            if (currentLoc == null)
            {
                throw new BusinessException($"系统不存在货位{orginalLoc}");
            }
            var locGetParams = _unity.Resolve<MivirioSuggestLocProcess>();
            // Candidates share the origin's ROW, have a non-empty COLUMN and a LOC_LEVEL, and lie
            // in zoneId. exceptionLocs is a single string tested with Contains, so any code that
            // appears inside it as text is excluded.
            locGetParams.Init(String.Empty, zoneId, false, "", d => !exceptionLocs.Contains(d.LOC) && d.ROW == currentLoc.ROW && !string.IsNullOrEmpty(d.COLUMN) && d.LOC_LEVEL.HasValue, d => d.ZONE_ID == zoneId);
            var locationQuery = locGetParams.LocQuery.Where(x => x.LOC != currentLoc.LOC).ToList();
            if (locationQuery.IsEmpty())
            {
                throw new BusinessException("没有匹配到存放穿梭板临时货位");
            }
            List<string> filterLoc = locationQuery.Select(x => x.LOC).ToList();
            // Candidates found in the inventory location query are dropped, leaving only locations
            // without stock; if none remain, the same error is raised.
            List<string> invLocs = locGetParams.InvLocQuery.Where(x => filterLoc.Contains(x.LOC)).Select(c => c.LOC).Distinct().ToList();
            locationQuery = locationQuery.Where(x => !invLocs.Contains(x.LOC)).ToList();
            if (locationQuery.IsEmpty())
            {
                throw new BusinessException("没有匹配到存放穿梭板临时货位");
            }
            int indexColumn = Convert.ToInt32(currentLoc.COLUMN);
            int indexFloor = Convert.ToInt32(currentLoc.LOC_LEVEL);
            // Distance is the column difference plus the level difference, and COLUMN and
            // LOC_LEVEL must convert to integers. Example: with the origin at column 5, level 2, a
            // candidate at column 3, level 1 scores 2+1=3, and one at column 6, level 2 scores 1,
            // so the second is returned. On equal distance, OrderBy keeps list order, so the
            // earlier candidate wins.
            return locationQuery.Select(x => new TempLocationDTO()
            {
                LOC = x.LOC,
                DISTANCE = Math.Abs(Convert.ToInt32(x.COLUMN) - indexColumn) + Math.Abs(Convert.ToInt32(x.LOC_LEVEL) - indexFloor)
            }).ToList().OrderBy(x => x.DISTANCE).FirstOrDefault().LOC;
        }

        /// <summary>
        /// An origin code must end in "1", its first character must equal zoneId, and the zone must
        /// pass IsMiJiZoneId. A null or empty code throws from Substring instead of raising a
        /// business message.
        /// </summary>
        private void CheckZoneLoc(string zoneId, string loc)
        {
            if (loc.Substring(loc.Length - 1) != "1")
            {
                throw new BusinessException($"传入货位{loc}不正确");
            }
            var mivirioCommonProcess = _unity.Resolve<MivirioCommonProcess>();
            if (loc.Substring(0, 1) != zoneId)
            {
                throw new BusinessException($"传入储区{zoneId}和货位{loc}储区不一致");
            }
            if (!mivirioCommonProcess.IsMiJiZoneId(zoneId))
            {
                throw new BusinessException($"传入储区{zoneId}非密集库储区");
            }
        }
        #endregion

        #region 设备交互任务下发

        #region 密集库盘点下架-更反馈
        /// <summary>
        /// Must run before InitInvMoveProcess, which reads the three fields stored here.
        /// </summary>
        public void InitInvCount(string _invCountId, string _invCountDetailType, string _putdownPortLoc)
        {
            invCountId = _invCountId;
            putdownPortLoc = _putdownPortLoc;
            invCountDetailType = _invCountDetailType;

            mivirioCommonProcess = _unity.Resolve<MivirioCommonProcess>();
            mivirioCommonProcess.Init(String.Empty, putdownPortLoc);
        }

        private void InitInvMoveProcess()
        {
            invCountProcess = _unity.Resolve<MivirioInvCountProcess>();
            invCountProcess.Init(invCountId, invCountDetailType, putdownPortLoc);
        }
        /// <summary>
        /// 密集库盘点下架-新建处理方法
        /// </summary>
        public (string, int) LaunchInvCountDeviceTask(string invCountId, string invCountDetailType, string putdownPortLoc)
        {
            // Order matters: fields first, then the put-down port check, then the count process,
            // whose details decide whether anything is launched.
            InitInvCount(invCountId, invCountDetailType, putdownPortLoc);
            CheckPutdowPortLoc();
            InitInvMoveProcess();
            // With no details to launch, nothing is locked or written, and the count returned is
            // 0.
            if (invCountProcess.LaunchInvCountDetail.IsEmpty())
            {
                return ("没有需要下发的盘点明细", 0);
            }
            bool isDuiduoji = mivirioCommonProcess.IsDuiDuoJiZoneId(mivirioCommonProcess.Location.ZONE_ID);
            // The lock is keyed by count id, with one key name for zones passing IsDuiDuoJiZoneId
            // and another for the rest, and it is scoped to the current warehouse.
            using (var quantumLock = isDuiduoji ? FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("mivirio-ddj-invcount", invCountId) : FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("mivirio-invcount", invCountId))
            {
                quantumLock.SetWhId(CommonMethod.GetWhGid(_unity));
                quantumLock.Lock();
                var request = BuildDeviceTaskRequest();
                BeforeInvCountDeviceTask();
                SetNeedMoveInv();
                var svc = _unity.Resolve<DeviceTaskAppService>();
                UnitOfWorkWrap.ProhibitCommit();
                svc.LaunchInvCountReleasedDetailDeviceTask(request);
                // Each detail in currentLaunchDetail is flagged IC_DUDF2 = "Y" once the launch
                // returns.
                currentLaunchDetail.ForEach(x => x.IC_DUDF2 = "Y");
                MoveInvToNewLoc();
                // AppServiceCommon.Commit runs here only when needMoveInv is empty; otherwise this
                // method issues no commit of its own after CreatInvMoveOneKeyAllocate.
                if (needMoveInv.IsEmpty())
                {
                    AppServiceCommon.Commit(this);
                }
            }
            // The remaining count is NoLaunchLocGroups minus one: 3 groups report 2, and no groups
            // report -1. For zones passing IsDuiDuoJiZoneId, the message is empty.
            int noLaunchGroup = invCountProcess.NoLaunchLocGroups.Count() - 1;
            if (isDuiduoji)
            {
                return (String.Empty, noLaunchGroup);
            }
            return ($"本次下发{invCountProcess.CurrentLaunchCount}个托盘，剩余{noLaunchGroup}组托盘未下架", noLaunchGroup);
        }



        private DeviceInteractiveTaskRequestDTO BuildDeviceTaskRequest()
        {
            var request = new DeviceInteractiveTaskRequestDTO()
            {
                Options = new DeviceInteractiveTaskOptions()
                {
                    OrderId = invCountId,
                    TaskType = "InvCount",
                    Filter = new List<Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem>(),
                    EquipmentCode = EquipmentCode.InvCountOutbound,
                    Udf = new UDFSettingDTO() { UDF1 = invCountId }
                }
            };
            // The filter limits the request to the LINE_IDs of the details being launched.
            request.Options.Filter.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem()
            {
                Field = $"LINE_ID",
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.In,
                Value = invCountProcess.LaunchInvCountDetail.Select(x => x.LINE_ID).ToArray()
            });
            // A detail type of "FST" selects "CReleased"; any other value, including null, selects
            // "RCReleased".
            request.Operation = invCountDetailType == "FST" ? "CReleased" : "RCReleased";
            return request;
        }

        /// <summary>
        /// Creates count moves when IsNeedMove is set, when needMoveInv has rows, or both, using
        /// the same wired processes for each; SetNeedMoveInv must have run first.
        /// </summary>
        private void MoveInvToNewLoc()
        {
            if (!invCountProcess.IsNeedMove && needMoveInv.IsEmpty())
            {
                return;
            }
            var invMoveAppService = _unity.Resolve<MivirioInvMoveAppService>();
            var dto = new InvMoveOptions
            {
                MoveModeSC = "OrderMove",
                MoveTypeSC = "InvCountMove"
            };
            var generateInvMoveProcess = _unity.Resolve<MivirioInvCountGenerateInvMoveProcess>();
            var invCountAdditionalProcess = _unity.Resolve<MivirioInvCountAdditionalProcess>();
            generateInvMoveProcess.SetInvMoveProcess(invCountProcess);
            generateInvMoveProcess.SetCommonmProcess(mivirioCommonProcess);
            invMoveAppService.SetGenerateProcess(generateInvMoveProcess);
            invCountAdditionalProcess.Init(invCountProcess.InvCount, invCountProcess.LaunchInvCountDetail, invCountProcess.LaunchLocations);
            invMoveAppService.SetAdditionalCommandProcess(invCountAdditionalProcess);
            if (invCountProcess.IsNeedMove)
            {
                invMoveAppService.CreatInvMove(dto);
            }
            // Rows in needMoveInv become the move's source inventory and go through the
            // one-key-allocate path, separate from the IsNeedMove path above.
            if (!needMoveInv.IsEmpty())
            {
                generateInvMoveProcess.SetInvLocations(needMoveInv);
                invMoveAppService.CreatInvMoveOneKeyAllocate(dto);
            }
        }

        /// <summary>
        /// Fills needMoveInv only when the launch zone passes IsDuiDuoJiZoneId; for other zones it
        /// stays empty. It collects stock of the count's owner in the launched details' location
        /// group that lies in storable, non-pick-zone locations of that zone, excluding the
        /// locations being counted.
        /// </summary>
        private void SetNeedMoveInv()
        {
            needMoveInv = new List<vinventory_location>();
            if (mivirioCommonProcess.IsDuiDuoJiZoneId(invCountProcess.LaunchZoneId))
            {
                mivirioCommonProcess.ResetIsPutdown();
                mivirioCommonProcess.SetIsPutdown(true);
                // The group comes from the first launched detail only, so all launched details are
                // treated as one location group.
                var groupId = invCountProcess.LaunchInvCountDetail.FirstOrDefault()?.LOC_GROUP;
                var zoneLocs = mivirioCommonProcess.AllLocations.Where(x => x.ZONE_ID == invCountProcess.LaunchZoneId && string.IsNullOrEmpty(x.PICK_ZONE) && x.CAN_STORE == "Y").ToList();
                // Only rows with positive INV_QTY count as stock to move.
                var invs = _repo.GetByQuery<vinventory_location>(x => x.OWNER_ID == invCountProcess.InvCount.OWNER_ID && x.LOC_GROUP == groupId && x.INV_QTY > 0);
                var zonelocs = mivirioCommonProcess.SortLoc(zoneLocs);
                var invCountLocs = invCountProcess.LaunchInvCountDetail.Select(c => c.LOC).ToList();
                if (invCountLocs.IsEmpty())
                {
                    return;
                }
                var countLocs = mivirioCommonProcess.SortLoc(zoneLocs.Where(x => invCountLocs.Contains(x.LOC)).ToList());
                var invLocs = invs.Select(x => x.LOC).ToList();
                var locs = mivirioCommonProcess.SortLoc(zoneLocs.Where(x => invLocs.Contains(x.LOC)).ToList());
                // In sorted zone order, a location's inventory rows are added when it holds group
                // stock and is not counted; a location with several rows adds all of them.
                foreach (var loc in zonelocs)
                {
                    if (locs.IndexOf(loc) != zonelocs.Count && locs.Any(x => x.LOC == loc.LOC) && !countLocs.Any(x => x.LOC == loc.LOC))
                    {
                        needMoveInv.AddRange(invs.Where(x => x.LOC == loc.LOC).ToList());
                    }
                }
            }
        }


        #endregion

        public void UpdateShippingOrderUdf(ShippingOrderUdfEditDTO dto)
        {
            var model = _repo.GetByID<shipping_udf>(dto.SHIPPING_ORDER_ID);
            if (model == null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException($"出库单{dto.SHIPPING_ORDER_ID}不存在");
            }
            // DTO fields are copied onto the loaded shipping UDF entity before the commit.
            SCM.WMS7.DTO.AutoMapper.Extend(model, dto);
            UnitOfWork.Commit();
        }

        public string LaunchShippingPickDeviceTaskCheck(string putdownPort, string shippingOrderId)
        {
            var process = _unity.Resolve<ShippingPickProcess>();
            var svc = _unity.Resolve<DeviceTaskAppService>();
            // The pick process gets the put-down port and the shipping order id, with the middle
            // argument empty; the string from Check is returned unchanged.
            process.Init(putdownPort, String.Empty, shippingOrderId);
            return process.Check();
        }

        #endregion
    }
}
