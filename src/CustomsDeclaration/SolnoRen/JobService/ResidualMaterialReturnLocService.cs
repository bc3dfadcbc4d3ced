/*
 * Runs a job that returns residual material from a set of locations. It finds the locations
 * matching the request's search, the single container recorded against each, and the empty storage
 * locations in the request's zone. For each location whose stock is fully available, it reserves
 * one empty location and creates a device task taking the container from its location to the
 * storage port. It then creates and allocates one inventory move order per owner toward the
 * reserved location, and creates a linked device task returning the container to its location.
 * Missing locations, containers or empty locations end the job early with a log entry, while a
 * failure inside one location is logged and the loop moves on.
 */
using Autofac;
using Quantum.Framework;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.CustomsDeclaration.SolnoRen;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Other.CloudJob;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Repository;
using SCM.WMS7.Service.IService.Rule;
using SCM.WMS7.Service.LocationManage;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;


namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.JobService
{
    public class ResidualMaterialReturnLocService : BaseJobService<RMReturnLocDTO>
    {
        public ResidualMaterialReturnLocService(IWmsWorkContext unityContainer) : base(unityContainer)
        {
            _deviceTaskService = unityContainer.Resolve<DeviceTaskAppService>();
        }

        private DeviceTaskAppService _deviceTaskService;

        /// <summary>
        /// The zone's active, normal (STATUS OK) locations of the usage that hold no stock (as
        /// OutBoundStockupTaskProcessor.GetEmptyLoc), each offered as available.
        /// </summary>
        private List<LocInfo> GetEmptyLoc(string zoneId, string locUsage)
        {
            var locIds = repository.GetQueryableByQuery<location>(x => x.ZONE_ID == zoneId && x.STATUS == "OK" && x.IS_ACTIVE == "Y" && x.LOC_USAGE_SC == locUsage)
                .Select(x => x.LOC).ToList();
            // Quantities are summed per location in memory, so only a positive total marks a
            // location as used; a location whose rows total zero still counts as empty.
            var usedLocs = repository.GetQueryableByQuery<vinventory>(x => locIds.Contains(x.LOC))
                .Select(x => new { x.LOC, x.INV_QTY }).ToList()
                .GroupBy(x => x.LOC).Where(g => g.Sum(x => x.INV_QTY) > 0).Select(g => g.Key).ToList();
            // Every result starts available; Handle sets IsAvailable to false as it hands
            // locations out.
            return locIds.Where(loc => !usedLocs.Contains(loc)).Select(loc => new LocInfo { Loc = loc, IsAvailable = true }).ToList();
        }

        protected override Dictionary<string, object> BuildSearch()
        {
            // Zone, usage and status filters come from the request, and Handle combines them with
            // request.SQL_WHERE.
            return new Dictionary<string, object>()
            {
                {"ZONE_ID",request.ZONE_ID},
                {"LOC_USAGE_SC",request.LOC_USAGE_SC},
                {"STATUS",request.STATUS},
            };
        }
        protected override void Handle()
        {
            base.ValidateParameter();
            // Only the location codes are kept; they drive both the container lookup and the
            // inventory query below.
            var locs = repository.GetByPage<location>(BuildSearchParameters<location>(1, 9999),
                    request.SQL_WHERE, true).Select(x => x.LOC).ToList();
            if (locs.Count == 0)
            {
                LogEx.LogError($"未查找到符合条件的货位");
                return;
            }
            var containers = GetContainers(locs);
            if (containers.Count == 0)
            {
                LogEx.LogError($"根据货位未查找到容器");
                return;
            }
            // Targets are empty locations of the StorageLoc usage in the request's zone, whatever
            // usage filter selected the source locations.
            var emptyLocInfos = GetEmptyLoc(request.ZONE_ID, StorageLocType.StorageLoc.ToString());
            if (emptyLocInfos.Count == 0)
            {
                AddErrorLog($"未获取到储区{request.ZONE_ID}下的空货位");
                return;
            }

            // One group per source location with positive stock rows; a location found above with
            // no such rows forms no group and gets no log entry.
            var invs = repository.GetByQuery<vinv_lot_loc_lpn_case>(x => locs.Contains(x.LOC) && x.INV_QTY > 0).GroupBy(x => x.LOC);
            var invMoveService = unityContainer.Resolve<InvMoveServiceNew>();
            // Auto-commit is turned off and hold-to-location set before the loop creates any move
            // order.
            invMoveService.SetAutoCommit(false);
            invMoveService.SetOptions(new InvMoveOptions()
            {
                IsHoldToLoc = true
            });
            // Both device tasks use the container ID as LPN. The back-loc task runs from the
            // location to the port, and the empty-return task reverses the pair.
            Func<string, string, string, DeviceLpnTaskDetailDTO> MakeDeviceTaskDetail;
            MakeDeviceTaskDetail = (lpn, loc, toloc) =>
            {
                return new DeviceLpnTaskDetailDTO()
                {
                    LPN_ID = lpn,
                    LOC = loc,
                    TO_LOC = toloc
                };
            };

            Func<string, InvMoveEditDTO> GenInvMove;
            GenInvMove = (ownereId) =>
            {
                return new InvMoveEditDTO()
                {
                    OWNER_ID = ownereId,
                    SKU_OWNER_ID = ownereId,
                    MOVE_MODE_SC = "OrderMove",
                    MOVE_TYPE_SC = "KNYD",
                    IS_ALLOCATE_HOLD_TO_LOC = "Y",
                    IS_GENERATE_DEVICE_TASK = "Y",
                };
            };

            Func<List<vinv_lot_loc_lpn_case>, string, List<InvMoveDetailEditDTO>> GenInvMoveDetail;
            GenInvMoveDetail = (inventorys, toloc) =>
            {
                return inventorys.Select(item =>
                {
                    var detail = new InvMoveDetailEditDTO();
                    detail.Extend(item);
                    detail.TO_LPN_ID = item.LPN_ID;
                    detail.TO_CASE_ID = item.CASE_ID;
                    detail.TO_LOC = toloc;
                    // Each row moves its available quantity onto the same LPN and case at the
                    // target. Under the loop's guard the available total equals the stock total,
                    // so the location is emptied.
                    detail.MOVE_QTY = item.AVAILABLE_QTY;
                    return detail;
                }).ToList();
            };

            foreach (var inv in invs)
            {
                var invList = inv.ToList();
                try
                {
                    // Proceeds only when nothing is allocated. Rows with INV_QTY 5 and 3 and
                    // AVAILABLE_QTY 5 and 3 pass (8 = 8), while AVAILABLE_QTY 5 and 0 fail (5 ≠ 8)
                    // and go to the error log.
                    if (invList.Sum(x => x.INV_QTY) > 0 && invList.Sum(x => x.INV_QTY) == invList.Sum(x => x.AVAILABLE_QTY))
                    {
                        // Empty locations are handed out in list order, one per source location;
                        // running out ends the whole job through return, not just this location.
                        var EmptyLocInfo = emptyLocInfos.FirstOrDefault(x => x.IsAvailable);
                        if (EmptyLocInfo == null)
                        {
                            AddErrorLog($"空货位不足");
                            return;
                        }
                        // Reserved before the container checks, so a location skipped by the
                        // continue statements below still uses up one empty location.
                        EmptyLocInfo.IsAvailable = false;

                        // Containers are matched on CONTAINER_UDF1 equal to the location code, and
                        // exactly one match is required.
                        var locContainers = containers.Where(x => x.CONTAINER_UDF1 == inv.Key).ToList();
                        if (locContainers.Count == 0)
                        {
                            AddErrorLog($"货位{inv.Key}未匹配到对应的容器");
                            continue;
                        }
                        if (locContainers.Count > 1)
                        {
                            AddErrorLog($"货位{inv.Key}匹配到多个容器{string.Join(", ", locContainers.Select(x => x.CONTAINER_ID))}");
                            continue;
                        }
                        var lpnContainer = locContainers.FirstOrDefault();
                        if (string.IsNullOrEmpty(lpnContainer.CONTAINER_UDF1))
                        {
                            AddErrorLog($"货位{inv.Key}匹配到的容器{lpnContainer.CONTAINER_ID}的UDF1为空");
                            continue;
                        }

                        var backLocUdf = ProcessUdf(request.UDF_INFO);
                        // UDF7 on the back-loc task carries the LPN of the first inventory row.
                        backLocUdf.UDF7 = invList.FirstOrDefault().LPN_ID;
                        string backLocTaskId = _deviceTaskService.CreateLpnDeviceTask(new DeviceLpnTaskDTO(),
                            new List<DeviceLpnTaskDetailDTO>() { MakeDeviceTaskDetail(lpnContainer.CONTAINER_ID, lpnContainer.CONTAINER_UDF1, request.STORAGE_PORT) },
                            new DeviceInteractiveTaskRequestDTO()
                            {
                                Operation = LpnDeviceInteractiveTask.Operate.ResidualMaterialBackLoc.ToString(),
                                Options = new DeviceInteractiveTaskOptions() { DetailUdf = backLocUdf }
                            }, false).DeviceInteractiveTaskId;
                        AddLog($"货位{inv.Key}生成余料回库任务:{backLocTaskId}");

                        // Select is lazy: the move orders are created only when string.Join
                        // enumerates orderIds in the log line below, and each further enumeration
                        // would create them again. Each owner's rows become one order targeting
                        // the reserved location.
                        var orderIds = invList.GroupBy(x => x.OWNER_ID)
                            .Select(x => invMoveService.CreateAndOneClickAllocate(GenInvMove(x.Key), GenInvMoveDetail(x.ToList(), EmptyLocInfo.Loc)));
                        AddLog($"货位{inv.Key}生成移动单:{string.Join(",", orderIds)}");

                        var emptyReturnRequest = new DeviceInteractiveTaskRequestDTO()
                        {
                            Operation = LpnDeviceInteractiveTask.Operate.EmptyContainerReturnLoc.ToString(),
                            Options = new DeviceInteractiveTaskOptions() { DetailUdf = ProcessUdf(request.UDF_INFO) }
                        };
                        // UDF6 links the empty-return task to the back-loc task ID created above.
                        emptyReturnRequest.Options.DetailUdf.UDF6 = backLocTaskId;
                        string emptyReturnTaskId = _deviceTaskService.CreateLpnDeviceTask(new DeviceLpnTaskDTO(),
                            new List<DeviceLpnTaskDetailDTO>() { MakeDeviceTaskDetail(lpnContainer.CONTAINER_ID, request.STORAGE_PORT, lpnContainer.CONTAINER_UDF1) },
                            emptyReturnRequest, false).DeviceInteractiveTaskId;
                        AddLog($"货位{inv.Key}生成空容器返库任务:{emptyReturnTaskId}");
                    }
                    else
                    {
                        AddErrorLog($"货位{inv.Key}上无库存或库存量不等于可用量");
                    }

                }
                catch (Exception e)
                {
                    // The exception is logged and the loop continues with the next location.
                    // Nothing here undoes tasks or orders created before the failure.
                    LogEx.LogError($"错误信息:{e.Message}");
                    LogEx.LogError($"详细错误信息:{e.JsonSerializer()}");
                }
            }
        }

    }
}
