/*
 * Builds a filtered view of device interactive task details and shapes it for display.
 * SearchDeviceTaskDetail resolves a task-data repository and a task-location helper from the
 * request. It then assembles a QueryModel from order or LPN ids, an optional location group and
 * the allowed execute statuses, and runs it through deviceInteractiveTaskRepo. The rows are
 * grouped per task, and within each task per location, SKU and LPN. The constructor supplies the
 * work context, repositories and location cache, and the setters attach optional equipment filters
 * and a merge check that are kept as instance state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Repository;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.TaskLoc;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using System.Linq.Expressions;
using SCM.WMS7.Service.Common.Cache;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.Processor;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask
{
    public partial class DeviceTaskService
    {
        /// <summary>
        /// Work context used as a service resolver; BuildTaskDataRepository looks up keyed
        /// registrations through it.
        /// </summary>
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;
        /// <summary>
        /// Location cache; SearchDeviceTaskDetail uses it to turn each grouped location code into
        /// its LOC_GROUP.
        /// </summary>
        private CacheLocationData cacheLocation;

        private string _deviceInteractiveTaskId;
        private IDeviceInteractiveTaskRepository deviceInteractiveTaskRepo;
        private IDeviceTaskIsCanMergeProcess canMergeProcess;
        public DeviceTaskService(IWmsWorkContext unity, IDeviceInteractiveTaskRepository deviceInteractiveTaskRepo, CrudRepositoryBase repo, CacheLocationData cacheLocation)
        {
            this.unity = unity;
            this.deviceInteractiveTaskRepo = deviceInteractiveTaskRepo;
            this.repo = repo;
            this.cacheLocation = cacheLocation;
        }

        /// <summary>
        /// Optional predicate applied by FilterEquipment; while it is null, equipment lists pass
        /// through unchanged.
        /// </summary>
        private Expression<Func<equipment_management,bool>> equipmentFilter;
        private Expression<Func<equipment_management, bool>> equipmentFilter2;

        public void SetEquipmentsFilter(Expression<Func<equipment_management, bool>> equipmentFilter)
        {
            // Replaces any earlier filter; passing null turns FilterEquipment back into a
            // pass-through.
            this.equipmentFilter = equipmentFilter;
        }
        public void SetEquipmentsFilter2(Expression<Func<equipment_management, bool>> equipmentFilter)
        {
            this.equipmentFilter2 = equipmentFilter;
        }
        public void SetCanMergeProcess(IDeviceTaskIsCanMergeProcess canMergeProcess)
        {
            this.canMergeProcess = canMergeProcess;
        }
        List<equipment_management> FilterEquipment(List<equipment_management> equipments)
        {
            if (equipmentFilter == null)
            {
                return equipments;
            }
            // The expression is compiled again on every call and the result is a new list, whereas
            // the null-filter branch returns the caller's own list instance.
            return equipments = equipments.Where(equipmentFilter.Compile()).ToList();
        }
        public string DeviceInteractiveTaskId
        {
            get
            {
                return _deviceInteractiveTaskId;
            }
        }
        /// <summary>
        /// Returns a list of anonymous objects, one per task id, each holding the task's
        /// EXECUTE_STATUS and a List of per-location/SKU/LPN aggregates; callers see it only as
        /// object.
        /// </summary>
        public object SearchDeviceTaskDetail(DeviceInteractiveTaskRequestDTO deviceTaskRequestDTO,List<string> orderIds, string locGroup)
        {
            BuildTaskDataRepository(deviceTaskRequestDTO);
            var taskLoc = BuildTaskLoc(deviceTaskRequestDTO);
            var query = new QueryModel();
            // When ids are given, both conditions carry the OrGroup "OrderLpn", so the same ids
            // are checked against ORDER_ID and against LPN_ID as one group; with no ids neither
            // column is constrained.
            if (!orderIds.IsEmpty())
            {
                query.Items.Add(new ConditionItem()
                {
                    Field="ORDER_ID",
                    Method=QueryMethod.IN,
                    Value= orderIds,
                    OrGroup="OrderLpn"
                });
                query.Items.Add(new ConditionItem()
                {
                    Field = "LPN_ID",
                    Method = QueryMethod.IN,
                    Value = orderIds,
                    OrGroup = "OrderLpn"
                });
            }
            // A null or empty locGroup skips the location condition; otherwise the group is
            // expanded to its LOC codes and taskLoc builds the condition for the location column
            // it targets.
            if (!string.IsNullOrEmpty(locGroup))
            {
                var locIds = GetLocIds(locGroup);
                query.Items.Add(taskLoc.GenerateDeviceTaskLocFilter(locIds));
            }
            // Always added, so rows whose status is outside Init, Doing, Pause and Finish never
            // come back.
            query.Items.Add(new ConditionItem()
            {
                Field="EXECUTE_STATUS",
                Method=QueryMethod.IN,
                Value=new int[] { DeviceExcuteStatus.Init.Ordinal(), DeviceExcuteStatus.Doing.Ordinal(), DeviceExcuteStatus.Pause.Ordinal(), DeviceExcuteStatus.Finish.Ordinal() }
            });
            var d = deviceInteractiveTaskRepo.SearchDetails(query);
            d = FilterDetails(deviceTaskRequestDTO, d);
            // Sorting by EXECUTE_STATUS before GroupBy makes the task groups come out in order of
            // their lowest status, because GroupBy keeps first-occurrence order; the group's
            // EXECUTE_STATUS is that minimum, e.g. a task with rows at status 1 and 3 reports 1.
            return d.OrderBy(o=>o.EXECUTE_STATUS).GroupBy(g => g.DEVICE_INTERACTIVE_TASK_ID).Select(v => new
            {
                DEVICE_INTERACTIVE_TASK_ID = v.Key,
                EXECUTE_STATUS = v.Min(s => s.EXECUTE_STATUS),
                List = v.GroupBy(g => new {
                     LOC= taskLoc.LocField.GetValue(g).ToString(),
                    g.SKU_ID,
                    g.LPN_ID }).Select(s =>
                {
                    // Rows sharing location, SKU and LPN are merged: quantities are summed
                    // (TASK_QTY 5 and 3 give 8), every GUID is kept, OBJ is the first row, and
                    // LOC_GROUP is null when the cache returns no location.
                    var loc = s.Key.LOC;
                    var loc2 = cacheLocation.GetLocation(loc?.ToString()!);
                    return new
                    {
                        GUIDs = s.Select(c => c.GUID).ToList(),
                        OBJ = s.FirstOrDefault(),
                        TASK_QTY = s.Sum(d => d.TASK_QTY),
                        EXECUTE_QTY = s.Sum(e => e.EXECUTE_QTY),
                        LOC_GROUP = loc2?.LOC_GROUP,
                        LPN_ID=s.Key.LPN_ID
                    };
                }).ToList()
            }).ToList();
        }
        ITaskDataRepository BuildTaskDataRepository(DeviceInteractiveTaskRequestDTO deviceTaskRequestDTO)
        {
            // The key combines the request's module and operation, so each module/operation pair
            // resolves its own ITaskDataRepository registration.
            var repo=unity.Resolve<ITaskDataRepository>(CommonMethod.GenerateUniqueKey(deviceTaskRequestDTO.Options.Module, deviceTaskRequestDTO.Operation));
            return repo;
        }
        /// <summary>
        /// 获取库位ids
        /// </summary>
        /// <param name="locGroup"></param>
        public List<string?> GetLocIds(string locGroup)
        {
            // Null or empty input returns an empty list without querying the database.
            if (string.IsNullOrEmpty(locGroup))
            {
                return new List<string?>();
            }
            // Returns every LOC whose LOC_GROUP equals locGroup exactly; an unknown group gives an
            // empty list.
            var locs = repo.GetQueryableByQuery<location>().Where(w=>w.LOC_GROUP==locGroup).Select(s => s.LOC).ToList();
            return locs;
        }
    }
}
