/*
 * For each location matching the request's filter, the job checks several things before creating
 * any work. The location must have a third custom field, a container tied to it, and pick lines
 * for that container that are fully sown. The container's latest empty-container-return task must
 * also be in an allowed status. When all checks pass, it creates two device tasks: an empty-tray
 * task from the container's location to the UDF3 location, and a return task back again. A failed
 * check logs an error and skips that location, while an empty location or container list ends the
 * run.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.CustomsDeclaration.SolnoRen;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.CustomsDeclaration.SolnoRen.JobService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.JobService
{
    /// <summary>
    /// 空托叠盘任务生成
    /// </summary>
    public class GenerateEmptyTrayTasksService : BaseJobService<GenEmptyTrayTasksDTO>
    {
        public GenerateEmptyTrayTasksService(IWmsWorkContext unityContainer) : base(unityContainer)
        {
            _deviceTaskService = unityContainer.Resolve<DeviceTaskAppService>();
        }

        private DeviceTaskAppService _deviceTaskService;
        protected override void Handle()
        {
            // Only page 1 with a page size of 9999 is read, so rows beyond the first 9999 matches
            // are never processed.
            var locList = repository.GetByPage<location>(BuildSearchParameters<location>(1, 9999), request.SQL_WHERE, true).ToList();
            if (!locList.Any())
            {
                LogEx.LogError("未查询到符合条件的货位");
                return;
            }
            var locationIds = locList.Select(x => x.LOC).ToList();

            var containerList = GetContainers(locationIds, true);
            if (!containerList.Any())
            {
                LogEx.LogError($"货位{String.Join(",", locationIds)}未匹配到容器");
                return;
            }

            // 当天的拣货任务
            var containerIds = containerList.Select(x => x.CONTAINER_ID).ToList();
            var pickDetails = GetPickDetails(containerIds);

            foreach (var l in locList)
            {
                //新增业务规则，判断如果货位自定义三为空，则不生成任何WCS拣货任务,并且记录在控制台
                if (string.IsNullOrEmpty(l.LOCATION_UDF3))
                {
                    AddErrorLog($"货位【{l.LOC}】自定义3值为空");
                    continue;
                }
                // Containers are linked to a location through CONTAINER_UDF1 holding the location
                // code, and only the first match is used.
                var Container = containerList.FirstOrDefault(x => x.CONTAINER_UDF1 == l.LOC);
                if (Container == null)
                {
                    AddErrorLog($"货位{l.LOC}未匹配到对应的资产容器");
                    continue;
                }
                // The result is deferred, so each Any call below runs the filter again over
                // pickDetails.
                var pickDetail = pickDetails.Where(x => x.TO_LPN_ID == Container.CONTAINER_ID);
                if (!pickDetail.Any())
                {
                    AddErrorLog($"货位{l.LOC}对应的资产容器未匹配到当天的拣货明细");
                    continue;
                }
                // A container is skipped if any line has less sown than picked, e.g. 10 picked but
                // 8 sown.
                if (pickDetail.Any(x => x.SOWING_QTY < x.PICKED_QTY))
                {
                    AddErrorLog($"货位{l.LOC}对应的资产容器查询到当天的拣货明细未全部装入发货容器");
                    continue;
                }

                // 限制执行成功的任务状态
                var status = new List<int>() { 30, 160 };

                // 先取最近一条任务状态
                var returnLocTask = (from order in dbContext.device_interactive_task
                                     join detail in dbContext.device_interactive_task_detail on order.DEVICE_INTERACTIVE_TASK_ID equals detail.DEVICE_INTERACTIVE_TASK_ID
                                     where detail.LPN_ID == Container.CONTAINER_ID && order.MODULE == "LPN" && order.TASK_TYPE == "EmptyContainerReturnLoc"
                                     orderby order.CREATED_DATE descending
                                     select order).FirstOrDefault();
                // Only the newest task by CREATED_DATE is checked, so an older task in an allowed
                // status does not count.
                if (returnLocTask == null)
                {
                    AddErrorLog($"LPN{Container.CONTAINER_ID}未查找到空容器返库类型的任务");
                    continue;
                }
                if (!status.Contains(returnLocTask.EXECUTE_STATUS))
                {
                    AddErrorLog($"LPN{Container.CONTAINER_ID}查找到最近一条空容器返库类型的任务的状态不为执行成功或已取消");
                    continue;
                }

                Func<string, string, string, DeviceLpnTaskDetailDTO> generateTaskDetail = (lpn, loc, toloc) =>
                {
                    return new DeviceLpnTaskDetailDTO() { LPN_ID = lpn, LOC = loc, TO_LOC = toloc };
                };

                // The empty-tray task moves the container from its own location (CONTAINER_UDF1)
                // to the location in LOCATION_UDF3.
                string emptyTrayTaskNo = _deviceTaskService.CreateLpnDeviceTask(new DeviceLpnTaskDTO(), new List<DeviceLpnTaskDetailDTO>() { generateTaskDetail(Container.CONTAINER_ID, Container.CONTAINER_UDF1, l.LOCATION_UDF3) }, new DeviceInteractiveTaskRequestDTO() { Operation = Operate.EmptyTray.ToString(), Options = new DeviceInteractiveTaskOptions() { DetailUdf = ProcessUdf(request.UDF_INFO) } }).DeviceInteractiveTaskId;
                AddLog($"货位{l.LOC}生成空托叠盘WCS任务{emptyTrayTaskNo}");
                //任务重新发送的时候需要取任务中的UDF6更换为新的任务号发送
                DeviceInteractiveTaskRequestDTO requestdto = new DeviceInteractiveTaskRequestDTO() { Operation = Operate.EmptyContainerReturnLoc.ToString(), Options = new DeviceInteractiveTaskOptions() { DetailUdf = ProcessUdf(request.UDF_INFO) } };
                // Storing the empty-tray task number in UDF6 links the return task to the task
                // created just above, so that task must be created first.
                requestdto.Options.DetailUdf.UDF6 = emptyTrayTaskNo;
                // The locations are swapped here, so the return task brings the container from
                // LOCATION_UDF3 back to CONTAINER_UDF1.
                string returnLocTaskNo = _deviceTaskService.CreateLpnDeviceTask(new DeviceLpnTaskDTO(), new List<DeviceLpnTaskDetailDTO>() { generateTaskDetail(Container.CONTAINER_ID, l.LOCATION_UDF3, Container.CONTAINER_UDF1) }, requestdto).DeviceInteractiveTaskId;
                AddLog($"货位{l.LOC}生成空容器返库WCS任务{returnLocTaskNo}");
            }
        }

        /// <summary>
        /// ZONE_ID is always added, even when blank, while LOC_USAGE_SC and STATUS are added only
        /// when non-blank.
        /// </summary>
        protected override Dictionary<string, object> BuildSearch()
        {
            var search = new Dictionary<string, object>();
            search.Add("ZONE_ID", request.ZONE_ID);
            if (!string.IsNullOrWhiteSpace(request.LOC_USAGE_SC))
            {
                search.Add("LOC_USAGE_SC", request.LOC_USAGE_SC);
            }
            if (!string.IsNullOrWhiteSpace(request.STATUS))
            {
                search.Add("STATUS", request.STATUS);
            }
            return search;
        }
    }
}
