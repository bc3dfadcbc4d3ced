/*
 * Launches device interaction tasks and searches their details, as one part of the partial
 * DeviceTaskService class. LaunchDeviceTask resolves a module-specific task object and task data
 * repository from the work context. It feeds the caller's task data and the filtered equipment
 * list into a DeviceInteractiveTaskLocRuleGroup, then records the generated task id. The search
 * methods build QueryModel condition lists and query details through the injected device task
 * repository, using an ITaskLoc chosen per module and operation to decide which detail field is
 * the location. Equipment filters and the merge rule take effect only if their setters are called
 * before LaunchDeviceTask.
 */
using Quantum.Framework.WebAppIDataParameterExts;
using Quantum.JsonUtils.Data;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.TaskData;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Repository;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.RuleGroup;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.TaskLoc;
using SCM.WMS7.Service.Common.Methods;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Setting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Framework;
using Quantum.Framework.WorkContext;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.CommonQuery;
using Quantum.Config;
using SCM.Contract.Configration.IService;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO;
using Quantum.Framework.WebAppUtility.Tools;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask
{
    public partial class DeviceTaskService
    {
        /// <summary>
        /// Work context used throughout the class to resolve services, keyed task objects and
        /// repositories.
        /// </summary>
        IWmsWorkContext unity;
        CrudRepositoryBase repo;
        CacheLocationData cacheLocation;
        IDeviceInteractiveTaskRepository deviceInteractiveTaskRepo;
        /// <summary>
        /// Merge rule handed to the rule group in LaunchDeviceTask; the constructor does not set
        /// it, so it stays null unless SetCanMergeProcess is called first.
        /// </summary>
        IDeviceTaskIsCanMergeProcess canMergeProcess;

        /// <summary>
        /// Null until LaunchDeviceTask has run; afterwards it holds the id copied from the task
        /// object.
        /// </summary>
        private string _deviceInteractiveTaskId;
        /// <summary>
        /// 当前创建的设备任务Id
        /// </summary>
        public string DeviceInteractiveTaskId
        {
            get
            {
                return _deviceInteractiveTaskId;
            }
        }

        /// <summary>
        /// 相对设备过滤条件
        /// </summary>
        Expression<Func<equipment_management, bool>> equipmentFilter;
        /// <summary>
        /// Second equipment filter; FilterEquipment applies it before equipmentFilter, and either
        /// may be left null to skip it.
        /// </summary>
        Expression<Func<equipment_management, bool>> equipmentFilter2;
        public DeviceTaskService(
            IWmsWorkContext unity,
            IDeviceInteractiveTaskRepository deviceInteractiveTaskRepo,
            CrudRepositoryBase repo,
            CacheLocationData cacheLocation
            )
        {
            this.unity = unity;
            this.deviceInteractiveTaskRepo = deviceInteractiveTaskRepo;
            this.repo = repo;
            this.cacheLocation = cacheLocation;
        }

        /// <summary>
        /// 设置设备相关过滤条件
        /// </summary>
        /// <param name="equipmentFilter"></param>
        public void SetEquipmentsFilter(Expression<Func<equipment_management, bool>> equipmentFilter)
        {
            this.equipmentFilter = equipmentFilter;
        }

        public void SetEquipmentsFilter2(Expression<Func<equipment_management, bool>> equipmentFilter)
        {
            this.equipmentFilter2 = equipmentFilter;
        }

        /// <summary>
        /// 设置设备任务合并规则
        /// </summary>
        /// <param name="canMergeProcess"></param>
        public void SetCanMergeProcess(IDeviceTaskIsCanMergeProcess canMergeProcess)
        {
            this.canMergeProcess = canMergeProcess;
        }

        /// <summary>
        /// 统一生成设备任务入口
        /// </summary>
        /// <param name="moudule"></param>
        /// <param name="deviceInteractiveTaskRequest"></param>
        /// <param name="taskDatas"></param>
        public void LaunchDeviceTask(Module moudule, DeviceInteractiveTaskRequestDTO deviceInteractiveTaskRequest, List<ITaskData> taskDatas = null, object master = null, string taskDataRepositoryKey = null)
        {
            // These services are resolved anew on each call; repo and cacheLocation here are
            // locals that hide the fields of the same name.
            var currentOwner = unity.Resolve<CacheOwnerInfo>();
            var skuPackSvc = unity.Resolve<ISkuPackService>();
            var equipmentSvc = unity.Resolve<EquipmentManagementService>();
            var devRulesRelatedData = unity.Resolve<IDeviceTaskRuleRelatedData>();
            var cacheLocation = unity.Resolve<CacheLocationData>();
            var repo = unity.Resolve<CrudRepositoryBase>();
            // The task implementation is looked up by the module name, so each Module value used
            // here needs its own keyed registration of DeviceInteractiveTaskBase.
            var deviceTask = WorkContextExtensions.Resolve<DeviceInteractiveTaskBase>(unity, moudule.ToString());
            deviceTask.StrategyKey = taskDataRepositoryKey;
            // Repository key is the caller's key when it is not blank, otherwise one generated
            // from module and operation, the same pair BuildTaskDataRepository uses for its
            // lookups.
            var taskDataRepo = WorkContextExtensions.Resolve<ITaskDataRepository>(unity, !string.IsNullOrWhiteSpace(taskDataRepositoryKey) ? taskDataRepositoryKey : CommonMethod.GenerateUniqueKey(moudule.ToString(), deviceInteractiveTaskRequest.Operation));
            var deviceTaskRepo = unity.Resolve<IDeviceInteractiveTaskRepository>();

            // Task data and the master record are registered before the rule group is built,
            // because the group is given this repository.
            taskDataRepo.RegisterTasks(taskDatas);
            taskDataRepo.RegisterMaster(master);

            var explode = new DeviceInteractiveTaskLocRuleGroup(unity,
                currentOwner, skuPackSvc, deviceTask, repo, taskDataRepo, deviceTaskRepo, devRulesRelatedData, cacheLocation);
            var equipments = equipmentSvc.GetAll();
            // Equipment is narrowed first by the configured filters and then to rows whose
            // EQUIPMENT_STATE is "10".
            equipments = FilterEquipment(equipments);
            explode.Equipments = equipments.Where(n => n.EQUIPMENT_STATE == "10").ToList();
            explode.SetOptions(deviceInteractiveTaskRequest.Options);
            explode.SetCanMergeProcess(canMergeProcess);

            // The id is copied from deviceTask only after SendTask, so it reflects whatever
            // SendTask left on that object.
            explode.SendTask(deviceInteractiveTaskRequest.Operation);
            //生成的设备任务ID
            _deviceInteractiveTaskId = deviceTask.DeviceInteractiveTaskId;
        }

        /// <summary>
        /// Applies equipmentFilter2 and then equipmentFilter in memory, compiling each expression
        /// on every call; with both null the list is returned as given.
        /// </summary>
        private List<equipment_management> FilterEquipment(List<equipment_management> equipments)
        {
            if (equipmentFilter2 != null)
            {
                equipments = equipments.Where(equipmentFilter2.Compile()).ToList();
            }
            if (equipmentFilter == null)
            {
                return equipments;
            }
            equipments = equipments.Where(equipmentFilter.Compile()).ToList();
            return equipments;
        }

        /// <summary>
        /// 查询匹配任务场景的任务明细
        /// </summary>
        /// <param name="deviceTaskRequestDTO"></param>
        /// <param name="orderIds">提供配合定位具体某个作业对象的堆叠顺序。</param>
        /// <param name="locGroup">提供配合只领某个区域的rfquery的堆叠顺序</param>
        /// <returns></returns>
        public object SearchDeviceTaskDetail(DeviceInteractiveTaskRequestDTO deviceTaskRequestDTO, List<string> orderIds, string locGroup)
        {
            var taskdatepo = BuildTaskDataRepository(deviceTaskRequestDTO);
            var taskLoc = BuildTaskLoc(deviceTaskRequestDTO);

            var qm = new QueryModel();

            // Both conditions share the OrGroup "OrderLpn", so each given id can match a detail
            // either by ORDER_ID or by LPN_ID.
            if (!StringHelper.IsEmpty(orderIds))
            {
                qm.Items.Add(new ConditionItem() { Field = nameof(device_interactive_task_detail.ORDER_ID), Method = QueryMethod.In, Value = orderIds, OrGroup = "OrderLpn" });
                qm.Items.Add(new ConditionItem() { Field = nameof(device_interactive_task_detail.LPN_ID), Method = QueryMethod.In, Value = orderIds, OrGroup = "OrderLpn" });
            }

            // A location group is turned into its location ids, and the ITaskLoc builds the filter
            // on whichever detail field it treats as the location.
            if (!String.IsNullOrEmpty(locGroup))
            {
                var locIds = GetLocIds(locGroup);
                qm.Items.Add(taskLoc.GenerateDeviceTaskLocFilter(locIds));
            }

            // Successfully finished details are included here, unlike
            // SearchDeviceTaskDetailGroupByLoc, which loads only Init, Assign and Doing.
            qm.Items.Add(new ConditionItem() { Field = nameof(device_interactive_task_detail.EXECUTE_STATUS), Method = QueryMethod.In, Value = new int[] { DeviceExcuteStatus.Init.Ordinal(), DeviceExcuteStatus.Assign.Ordinal(), DeviceExcuteStatus.Doing.Ordinal(), DeviceExcuteStatus.Finish_Success.Ordinal() } });
            var details = deviceInteractiveTaskRepo.SearchDetails(qm);
            //无任务状态依然可以做的操作过滤
            details = FilterDetails(deviceTaskRequestDTO, details);

            // Details are ordered by status and grouped by task id, and exeStatus is the lowest
            // status in each group. Inside a task, rows sharing location, SKU_ID and LPN_ID merge
            // into one entry. For example, two details with TASK_QTY 3 and 2 give task_qty 5, with
            // both GUIDs in guids and the first row in firstDetail.
            return details.OrderBy(a => a.EXECUTE_STATUS).GroupBy(g => g.DEVICE_INTERACTIVE_TASK_ID).Select(v =>
            {
                var exeStatus = v.Min(s => s.EXECUTE_STATUS);
                return new
                {
                    deviceTaskId = v.Key,
                    exeStatus = exeStatus,
                    details = v.GroupBy(g => new { LOC = taskLoc.LocField.GetValue(g)?.ToString(), g.SKU_ID, g.LPN_ID }).Select(s =>
                    {
                        var loc = s.Key.LOC;
                        // Location group comes from the injected location cache; a location the
                        // cache does not return leaves loc_group null.
                        var locData = cacheLocation.GetLocation(loc?.ToString());
                        return new
                        {
                            guids = s.Select(c => c.GUID).ToList(),
                            firstDetail = s.FirstOrDefault(),
                            task_qty = s.Sum(d => d.TASK_QTY),
                            exe_qty = s.Sum(e => e.EXECUTE_QTY),
                            loc_group = locData?.LOC_GROUP,
                            uniqueKey2 = s.Key.LPN_ID
                        };
                    }).ToList()
                };
            }).ToList();

        }

        /// <summary>
        /// 过滤出任务仍可操作（或当天取消）的任务明细
        /// </summary>
        /// <param name="deviceTaskRequestDTO"></param>
        /// <param name="details"></param>
        /// <returns></returns>
        private List<device_interactive_task_detail> FilterDetails(DeviceInteractiveTaskRequestDTO deviceTaskRequestDTO, List<device_interactive_task_detail> details)
        {
            // Cancelled tasks count only when updated inside today's local-time window from
            // midnight up to the next midnight. A task cancelled today at 15:00 is kept; one
            // cancelled yesterday is dropped.
            var currentDate = DateTime.Now.Date;
            var endCurrentDate = DateTime.Now.Date.AddDays(1);
            var canStatus = new int[] { DeviceExcuteStatus.Init.Ordinal(), DeviceExcuteStatus.Assign.Ordinal(), DeviceExcuteStatus.Doing.Ordinal() };
            // Task headers are checked in one query: same module and operation as the request,
            // with status Init, Assign or Doing, or cancelled today. Details whose header fails
            // are removed, and with no details the result is empty.
            var taskIds = details.Select(s => s.DEVICE_INTERACTIVE_TASK_ID).Distinct().ToList();
            taskIds = deviceInteractiveTaskRepo.Search(a => a.MODULE == deviceTaskRequestDTO.Options.Module && a.TASK_TYPE == deviceTaskRequestDTO.Operation && taskIds.Contains(a.DEVICE_INTERACTIVE_TASK_ID)
                    && (canStatus.Contains(a.EXECUTE_STATUS)
                                   || (a.EXECUTE_STATUS == DeviceExcuteStatus.Canceld.Ordinal() && a.UPDATED_DATE >= currentDate && a.UPDATED_DATE < endCurrentDate)))
                    .Select(s => s.DEVICE_INTERACTIVE_TASK_ID).ToList();
            return details.Where(w => taskIds.Contains(w.DEVICE_INTERACTIVE_TASK_ID)).ToList();
        }

        /// <summary>
        /// 根据任务类型获取任务数据仓库
        /// </summary>
        /// <param name="deviceTaskRequestDTO"></param>
        /// <returns></returns>
        private ITaskDataRepository BuildTaskDataRepository(DeviceInteractiveTaskRequestDTO deviceTaskRequestDTO)
        {
            var taskdatepo = WorkContextExtensions.Resolve<ITaskDataRepository>(unity, CommonMethod.GenerateUniqueKey(deviceTaskRequestDTO.Options.Module, deviceTaskRequestDTO.Operation));
            return taskdatepo;

        }

        /// <summary>
        /// 根据任务类型获取任务库位取法：模块+操作注册了专属的（如入库上架取 TO_LOC）则用之，否则用默认的
        /// </summary>
        /// <param name="deviceTaskRequestDTO"></param>
        /// <returns></returns>
        private ITaskLoc BuildTaskLoc(DeviceInteractiveTaskRequestDTO deviceTaskRequestDTO)
        {
            // A keyed ITaskLoc for the module and operation is preferred; when resolving it throws
            // InvalidOperationException, the default unkeyed registration is used instead.
            try
            {
                return unity.Resolve<ITaskLoc>(CommonMethod.GenerateUniqueKey(deviceTaskRequestDTO.Options.Module, deviceTaskRequestDTO.Operation));
            }
            catch (InvalidOperationException)
            {
                return unity.Resolve<ITaskLoc>();
            }
        }

        /// <summary>
        /// Reads the LOC of every location in the group from the database rather than the cache; a
        /// null or empty group gives an empty list.
        /// </summary>
        public List<string> GetLocIds(string locGroup)
        {
            if (String.IsNullOrEmpty(locGroup))
            {
                return new List<string>();
            }
            return repo.GetQueryableByQuery<location>().Where(w => w.LOC_GROUP == locGroup).Select(s => s.LOC).ToList();
        }

        /// <summary>
        /// 按库位分组查询匹配任务场景的任务明细
        /// </summary>
        /// <param name="deviceTaskRequestDTO"></param>
        /// <param name="taskId">设备任务Id</param>
        /// <param name="detailIds">任务明细GUID</param>
        /// <returns></returns>
        public object SearchDeviceTaskDetailGroupByLoc(DeviceInteractiveTaskRequestDTO deviceTaskRequestDTO, string taskId, List<string> detailIds)
        {
            var taskLoc = BuildTaskLoc(deviceTaskRequestDTO);
            var qm = new QueryModel();
            // taskId and detailIds are optional narrowing conditions; with neither, all open
            // details are loaded.
            if (!String.IsNullOrEmpty(taskId))
            {
                qm.Items.Add(new ConditionItem() { Field = nameof(device_interactive_task_detail.DEVICE_INTERACTIVE_TASK_ID), Method = QueryMethod.Equal, Value = taskId });
            }

            if (!StringHelper.IsEmpty(detailIds))
            {
                qm.Items.Add(new ConditionItem() { Field = nameof(device_interactive_task_detail.GUID), Method = QueryMethod.In, Value = detailIds });
            }
            qm.Items.Add(new ConditionItem() { Field = nameof(device_interactive_task_detail.EXECUTE_STATUS), Method = QueryMethod.In, Value = new int[] { DeviceExcuteStatus.Init.Ordinal(), DeviceExcuteStatus.Assign.Ordinal(), DeviceExcuteStatus.Doing.Ordinal() } });

            var details = deviceInteractiveTaskRepo.SearchDetails(qm);

            List<object> locs = new List<object>();
            // Distinct location values of the loaded details bound the inventory query below.
            locs = details.Select(s => taskLoc.LocField.GetValue(s)).Distinct().ToList();

            QueryModel qmInv = new QueryModel();
            // For each owner among the details, an OWNER_ID condition and a SKU_ID list condition
            // are added under an OrGroup named after that owner, so the inventory conditions are
            // grouped per owner.
            foreach (var v in details.GroupBy(g => g.OWNER_ID))
            {
                qmInv.Items.Add(new ConditionItem() { Field = nameof(inv_sku_loc.OWNER_ID), Method = QueryMethod.Equal, Value = v.Key, OrGroup = $"Owner,{v.Key}" });
                qmInv.Items.Add(new ConditionItem() { Field = nameof(inv_sku_loc.SKU_ID), Method = QueryMethod.In, Value = v.Select(s => s.SKU_ID).Distinct().ToList(), OrGroup = $"Owner,{v.Key}" });
            }

            // Inventory at those locations is mapped to INV_QTY by a key built from LOC, OWNER_ID
            // and SKU_ID in that order. ToDictionary throws if two rows give the same key, so each
            // combination must occur only once.
            var vinv = (from t in repo.GetQueryableByQuery<inv_sku_loc>(a => locs.Contains(a.LOC), false).Where(qmInv).ToList()
                        select new
                        {
                            key = CommonMethod.GenerateUniqueKey(t, new string[] { nameof(inv_sku_loc.LOC), nameof(inv_sku_loc.OWNER_ID), nameof(inv_sku_loc.SKU_ID) }),
                            INV_QTY = t.INV_QTY
                        }).ToDictionary(a => a.key, v => v.INV_QTY);


            // Details are grouped by location text, and those ids are loaded into a newly resolved
            // location cache through Init before GetLocation is used.
            var by = details.GroupBy(g => taskLoc.LocField.GetValue(g)?.ToString());
            var locsId = by.Select(s => s.Key).Distinct().ToList();

            var locRelateData = unity.Resolve<CacheLocationData>();
            locRelateData.Init(locsId);

            // Each detail is paired with its inventory quantity, looked up with the same LOC,
            // OWNER_ID, SKU_ID key order; a detail with no inventory row gets a null INV_QTY.
            // Groups are sorted by ROW, COLUMN, PT_LOGICAL_LOC and then location, and the result
            // is a deferred query evaluated when the caller enumerates it.
            return by.Select(s => new { Loc = s.Key, detail = s.Select(s1 => { vinv.TryGetValue(CommonMethod.GenerateUniqueKey(s.Key, s1.OWNER_ID, s1.SKU_ID), out decimal? qty); return new { INV_QTY = qty, s1 }; }), ROW = locRelateData.GetLocation(s.Key)?.ROW, COLUMN = locRelateData.GetLocation(s.Key)?.COLUMN, PT_LOGICAL_LOC = locRelateData.GetLocation(s.Key)?.PT_LOGICAL_LOC })
                .OrderBy(o => o.ROW)
                .ThenBy(t => t.COLUMN)
                .ThenBy(t => t.PT_LOGICAL_LOC)
                .ThenBy(o => o.Loc);

        }

        /// <summary>
        /// 获取定时启动任务的任务Id
        /// </summary>
        /// <returns></returns>
        public List<string> GetTaskSchedulerFixedTimeTaskId()
        {
            // Returns ids of tasks still in Init status whose TASK_ISSUED_MODE is the
            // scheduling-issued code, so tasks already assigned or started are left out.
            var canStatus = new int[] { DeviceExcuteStatus.Init.Ordinal() };
            return repo.GetQueryableByQuery<device_interactive_task>(a => canStatus.Contains(a.EXECUTE_STATUS) && a.TASK_ISSUED_MODE == TaskIssuedMode.SchedulingIssued.OrdinalCode(), false).Select(s => s.DEVICE_INTERACTIVE_TASK_ID).ToList();
        }
    }
}
