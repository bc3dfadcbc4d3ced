/*
 * Runs an outbound stock-up device task and adds an empty-container round trip when the picked SKU
 * is a whole-pallet item in a storage location and the task has a shipping port. The constructor
 * decides that flag and, if it is set, picks a free location in zone F and the container
 * registered to it. Execute then calls that container out to the shipping port and gives the
 * picked processor the container LPN as its target before the base run. AfterExecute either moves
 * leftover source stock to the free location or sends the container back there, with all changes
 * written in one commit.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Processor;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.OperationRecord;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.DeviceTaskProcessor
{
    public class OutBoundStockupTaskProcessor : BaseTaskProcessor
    {
        private CrudRepositoryBase _repo;
        /// <summary>
        /// Free location chosen by GetEmptyLoc; it is the container's home, the move target and the
        /// value stamped into SSD_UDF9.
        /// </summary>
        protected string EmptyLoc { get; private set; }
        protected container Container { get; private set; }
        /// <summary>
        /// True only when all three checks in DetermineIsHaveOtherProcess pass; it gates every
        /// extra step in Execute and AfterExecute.
        /// </summary>
        public bool IsHaveOtherProcess { get; private set; }

        /// <summary>
        /// Set in Execute and read when building the BackLoc task in AfterExecute, so Execute must
        /// run first or UDF6 is sent as null.
        /// </summary>
        private string _callOutTaskId;

        public OutBoundStockupTaskProcessor(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            // _repo is resolved before Init because GetEmptyLoc and the container lookup both read
            // through it.
            _repo = Unity.Resolve<CrudRepositoryBase>();
            // The flag must be set before Init, which does nothing when it is false and leaves
            // EmptyLoc and Container null.
            IsHaveOtherProcess = DetermineIsHaveOtherProcess();
            Init();
        }

        private void Init()
        {
            if (IsHaveOtherProcess)
            {
                EmptyLoc = GetEmptyLoc();
                // Finds the container whose CONTAINER_UDF1 holds the chosen location code; Execute
                // later uses that same field as the call-out source.
                Container = _repo.Get<container>(x => x.CONTAINER_UDF1 == EmptyLoc);
                // Construction fails with a BusinessException if no container is tied to the
                // location, so a processor with the flag set always has a Container.
                CheckContainerIsExit();
            }
        }

        private void CheckContainerIsExit()
        {
            if (Container == null)
            {
                throw new BusinessException("空货位" + EmptyLoc + "未匹配到对应的容器");
            }
        }

        private bool DetermineIsHaveOtherProcess()
        {
            // Every check runs without an early return, so each failing condition is logged, and
            // the result stays true only when all three pass.
            var isHaveOtherProcess = true;
            var taskDetail = TaskDetails.FirstOrDefault();
            var sku = _ownerInfo.GetSku(taskDetail.OWNER_ID, taskDetail.SKU_ID);
            // Register must come before GetLocation, which returns the location for the code
            // registered from the first task detail.
            _locRelatedData.Register(taskDetail.LOC);
            var loc = _locRelatedData.GetLocation();

            // A null SKU also fails this check, because the null-conditional yields null, which
            // never equals the whole-pallet value.
            if (sku?.HS_CODE != "整托盘物料")
            {
                isHaveOtherProcess = false;
                LogEx.LogError("货品[" + sku?.SKU_ID + "]海关代码字段值不为整托盘物料");
            }
            if (loc?.LOC_USAGE_SC != "StorageLoc")
            {
                isHaveOtherProcess = false;
                LogEx.LogError("货位[" + loc?.LOC + "]对应货位用途不为存储货位");
            }
            if (Task.SHIPPING_PORT_LOC.IsNullOrEmpty())
            {
                isHaveOtherProcess = false;
                LogEx.LogError("设备任务" + Task.DEVICE_INTERACTIVE_TASK_ID + "出库口为空");
            }
            return isHaveOtherProcess;
        }

        public override void Execute()
        {
            if (IsHaveOtherProcess)
            {
                // The call-out moves the container from its registered location to the task's
                // shipping port.
                var deviceLpnTaskDetail = new DeviceLpnTaskDetailDTO()
                {
                    LPN_ID = Container.CONTAINER_ID,
                    LOC = Container.CONTAINER_UDF1,
                    TO_LOC = Task.SHIPPING_PORT_LOC
                };
                // The returned task id is kept so the later BackLoc task can reference it in UDF6;
                // UDF7 carries the LPN of the first order task data.
                _callOutTaskId = _deviceTaskService
                    .CreateLpnDeviceTask(new DeviceLpnTaskDTO() { ORDER_ID = Task.ORDER_ID }
                                        , new List<DeviceLpnTaskDetailDTO>() { deviceLpnTaskDetail }
                                        , new DeviceInteractiveTaskRequestDTO()
                                        {
                                            Operation = LpnDeviceInteractiveTask.Operate.CallOut.ToString(),
                                            Options = new DeviceInteractiveTaskOptions()
                                            {
                                                DetailUdf = new UDFSettingDTO
                                                {
                                                    UDF1 = "CMV003",
                                                    UDF2 = "4",
                                                    UDF3 = "F",
                                                    UDF7 = _taskService
                                                            .GetOrderTaskDatas()
                                                            .FirstOrDefault()
                                                            .GetLpnId()
                                                }
                                            }

                                        }, false).DeviceInteractiveTaskId;
                (Processor as OutboundStockupPickedProcessor).SetToInvKey(new InvKeyDTO(null, null, lpnId: Container.CONTAINER_ID, null));
            }

            // The target inventory key with the container LPN has already been set on the picked
            // processor, so it is in place when the base run executes.
            base.Execute();
        }

        public override void AfterExecute()
        {
            if (IsHaveOtherProcess)
            {
                // Runs before base.AfterExecute, so the extra moves or the return trip are created
                // first.
                PickCompleteProcess();
            }
            base.AfterExecute();
        }

        private void PickCompleteProcess()
        {
            // Blocks commits by the move service and device task service calls below; ResetCommit
            // and Commit at the end write all of their changes at once.
            UnitOfWorkWrap.ProhibitCommit();
            // A non-empty result means stock with available quantity is still left at the source
            // location and LPN after picking.
            var invs = GetInventorys();
            if (!invs.IsEmpty())
            {
                // Header for one move order per owner; MOVE_UDF1 and MOVE_UDF2 carry the shipping
                // port and the container id.
                Func<string, InvMoveEditDTO> GenInvMove =
                (ownereId) => new InvMoveEditDTO()
                {
                    OWNER_ID = ownereId,
                    SKU_OWNER_ID = ownereId,
                    MOVE_MODE_SC = "OrderMove",
                    MOVE_TYPE_SC = "KNYD",
                    IS_ALLOCATE_HOLD_TO_LOC = "Y",
                    IS_GENERATE_DEVICE_TASK = "Y",
                    MOVE_UDF1 = Task.SHIPPING_PORT_LOC,
                    MOVE_UDF2 = Container.CONTAINER_ID
                };

                // Each remaining inventory row becomes a detail that keeps its LPN and case, moves
                // its whole available quantity and targets the given location, which is EmptyLoc
                // here.
                Func<List<vinventory>, string, List<InvMoveDetailEditDTO>> GenInvMoveDetail =
                (inventorys, toloc) => inventorys.Select(
                    item =>
                    {
                        var invMoveDetailEdit = new InvMoveDetailEditDTO();
                        WmsAutoMapper.Mapper.Map(item, invMoveDetailEdit);
                        invMoveDetailEdit.TO_LPN_ID = item.LPN_ID;
                        invMoveDetailEdit.TO_CASE_ID = item.CASE_ID;
                        invMoveDetailEdit.TO_LOC = toloc;
                        invMoveDetailEdit.MOVE_QTY = item.AVAILABLE_QTY;
                        return invMoveDetailEdit;
                    }).ToList();

                var invMoveService = Unity.Resolve<InvMoveServiceNew>();
                // Auto-commit is turned off so the move orders join the single commit at the end
                // of this method.
                invMoveService.SetAutoCommit(false);
                invMoveService.SetOptions(new InvMoveOptions { IsHoldToLoc = true });
                // Grouping by owner gives each owner its own move order; for example, rows for
                // owners O1, O1 and O2 yield two orders. The trailing ToList forces the lazy
                // Select, and without it no order would be created.
                invs.GroupBy(x => x.OWNER_ID)
                    .Select(x => invMoveService.CreateAndOneClickAllocate(
                        GenInvMove(x.Key),
                        GenInvMoveDetail(x.ToList(), EmptyLoc)
                        ))
                    .ToList();
            }
            else
            {
                // With no stock left to move, the container goes back from the shipping port to
                // the free location.
                var deviceLpnTaskDetail = new DeviceLpnTaskDetailDTO()
                {
                    LPN_ID = Container.CONTAINER_ID,
                    LOC = Task.SHIPPING_PORT_LOC,
                    TO_LOC = EmptyLoc
                };
                // UDF6 links this BackLoc task to the call-out task created in Execute; the
                // returned id is discarded.
                _ = _deviceTaskService.CreateLpnDeviceTask(new DeviceLpnTaskDTO() { ORDER_ID = Task.ORDER_ID }
                                        , new List<DeviceLpnTaskDetailDTO>() { deviceLpnTaskDetail }
                                        , new DeviceInteractiveTaskRequestDTO()
                                        {
                                            Operation = LpnDeviceInteractiveTask.Operate.BackLoc.ToString(),
                                            Options = new DeviceInteractiveTaskOptions()
                                            {
                                                DetailUdf = new UDFSettingDTO
                                                {
                                                    UDF1 = "CMV003",
                                                    UDF2 = "4",
                                                    UDF3 = "F",
                                                    UDF6 = _callOutTaskId,
                                                    UDF7 = _taskService
                                                            .GetOrderTaskDatas()
                                                            .FirstOrDefault()
                                                            .GetLpnId()
                                                }
                                            }
                                        }, false).DeviceInteractiveTaskId;
                // Only this branch holds the location; the move branch instead sets
                // IS_ALLOCATE_HOLD_TO_LOC and IsHoldToLoc on the move.
                UpdateLocStatus();
            }
            // Runs in both branches before the final commit.
            UpdateStockDetailUdf();
            UnitOfWorkWrap.ResetCommit();
            UnitOfWorkWrap.Commit();
        }

        private void UpdateLocStatus()
        {
            _locationService.HoldLoc(new List<string>() { EmptyLoc });
        }

        /// <summary>
        /// Casts the order task data to stock-up detail rows and writes the free location into
        /// SSD_UDF9 on each row.
        /// </summary>
        private void UpdateStockDetailUdf()
        {
            (_taskService.GetOrderTaskDatas() as shipping_stockup_detail[]).ToList()
                .ForEach(s => s.SSD_UDF9 = EmptyLoc);
        }

        private List<vinventory> GetInventorys()
        {
            // Location and LPN come from the first task detail only, while SKUs come from all
            // details with duplicates removed; for example, details for A, A and B query SKUs [A,
            // B].
            var loc = TaskDetails.FirstOrDefault().LOC;
            var lpn = TaskDetails.FirstOrDefault().LPN_ID;
            var skuids = TaskDetails.Select(x => x.SKU_ID).Distinct().ToList();
            // A page size of 9999 caps the rows returned, and only rows with a positive available
            // quantity match.
            var searchParameters = CommonMethod.BuildSearchParameters(9999,
                new ConditionItem() { Field = "LOC", Value = loc },
                new ConditionItem() { Field = "LPN_ID", Value = lpn },
                new ConditionItem() { Field = "SKU_ID", Method = QueryMethod.In, Value = skuids.ToArray() },
                new ConditionItem() { Field = "AVAILABLE_QTY", Method = QueryMethod.GreaterThan, Value = 0 }
            );
            return Unity.Resolve<IInvService>().VSearch(searchParameters);
        }

        /// <summary>
        /// 获取满足条件的空闲货位
        /// </summary>
        /// <returns></returns>
        private string GetEmptyLoc()
        {
            // 满足条件：
            // 1. 货位未占用（货位无库存）
            // 2. 未被保留(任务保留货位或人工锁定货位)
            // 3. 启用状态
            // 4. zone_id为"F"
            // 5. 货位类型为"PieceLoc"
            // 6. 货位尺寸类型为"整托盘"
            List<string> locIds = _repo.GetQueryableByQuery<location>(x =>
                                        x.ZONE_ID == "F" &&
                                        x.STATUS == "OK" &&
                                        x.IS_ACTIVE == "Y" &&
                                        x.LOC_USAGE_SC == "PieceLoc" &&
                                        x.LOCATION_UDF10 == "整托盘")
                                       .Select(x => x.LOC)
                                       .ToList();
            // Candidates keep the query's order with no sorting, so the first empty one in that
            // order is chosen.
            if (locIds.Count > 0)
            {
                // GROUP BY在linq2mysql支持性较差，所以手动计算
                var invs = _repo.GetQueryableByQuery<vinventory>(x => locIds.Contains(x.LOC))
                                          .Select(x => new { x.LOC, x.INV_QTY})
                                          .ToList();
                // A location is returned when it has no inventory rows or their INV_QTY sum is not
                // above zero; for example, L1 with rows 2 and 1 (sum 3) is skipped, and L2 with no
                // rows is returned.
                foreach (var locId in locIds)
                {
                    var invsgroup = invs.Where(x => x.LOC == locId).ToList();
                    if (invsgroup.Count > 0)
                    {
                        if (invsgroup.Sum(x => x.INV_QTY) > 0)
                        {
                            continue;
                        }
                    }
                    return locId;
                }
            }
            // Reached when there are no candidates or every candidate holds stock; called from
            // Init, this aborts construction.
            throw new BusinessException("未查找到F储区的空货位");
        }

        /// <summary>
        /// 生成移库单
        /// </summary>
        /// <param name="ownerId"></param>
        /// <returns></returns>
        private InvMoveEditDTO CreateInvMoveEditDTO(string ownerId)
        {
            // Builds the same header as the GenInvMove lambda in PickCompleteProcess.
            return new InvMoveEditDTO
            {
                OWNER_ID = ownerId,
                SKU_OWNER_ID = ownerId,
                MOVE_MODE_SC = "OrderMove",
                MOVE_TYPE_SC = "KNYD",
                IS_ALLOCATE_HOLD_TO_LOC = "Y",
                IS_GENERATE_DEVICE_TASK = "Y",
                MOVE_UDF1 = Task.SHIPPING_PORT_LOC,
                MOVE_UDF2 = Container.CONTAINER_ID
            };
        }
    }
}
