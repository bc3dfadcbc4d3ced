/*
 * Splits pending task data by location, then assigns each location's data to matching equipment.
 * LoadGroupData fetches the location ids and their location rows. PreLoadData loads the filtered
 * tasks grouped by match-equipment location, and GetData hands out one location's tasks.
 * GroupByEquipment walks the sorted equipment list and gives each item to the first equipment
 * whose execution scope, module and optional constraint accept it; items that no equipment takes
 * go into a group with a null Equipment. The location rows and grouped tasks are kept in fields,
 * so the load methods must run before the methods that read them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.TaskData;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DeviceInteractiveTask.Repository;
using SCM.WMS7.Service.Common.Processor.DataDefaultProcessor;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.RuleGroup
{
    public class DeviceInteractiveTaskLocRuleGroup : DeviceInteractiveTaskRuleGroup
    {
        public DeviceInteractiveTaskLocRuleGroup(IWmsWorkContext unity,
                                                CacheOwnerInfo ownerInfo,
                                                ISkuPackService skuPackService,
                                                DeviceInteractiveTaskBase deviceInteractiveTask,
                                                CrudRepositoryBase repo,
                                                ITaskDataRepository taskRepo,
                                                IDeviceInteractiveTaskRepository deviceTaskRepo,
                                                IDeviceTaskRuleRelatedData ruleData,
                                                CacheLocationData locationRelatedData)
                                                : base(unity, ownerInfo, skuPackService, deviceInteractiveTask, repo, taskRepo, deviceTaskRepo, ruleData, locationRelatedData)
        {

        }

        /// <summary>
        /// dataGroupLocs is filled by PreLoadData and locations by LoadGroupData. The two equipment
        /// fields are lazily computed caches that are never reset here.
        /// </summary>
        Dictionary<string, List<ITaskData>> dataGroupLocs;
        List<v_location_distinct_area> locations;
        List<equipment_management> matchEquipments;
        bool? hasConstraintEquipment;
        protected override List<string> LoadGroupData(string operation)
        {
            var locIds = taskRepo.GetTaskLocs();
            SetLocations(locIds);
            return locIds;
        }

        /// <summary>
        /// 设备执行范围匹配此库位时，有约束设备排在无约束的设备前面。
        /// </summary>
        List<equipment_management> MatchEquipments
        {
            get
            {
                // Sorted once on first access, so later changes to Equipments are not reflected.
                if (matchEquipments == null)
                {
                    matchEquipments = this.Sort(this.Equipments);
                }

                return matchEquipments;
            }
        }

        bool HasConstraintEquipment
        {
            get
            {
                if (!hasConstraintEquipment.HasValue)
                {
                    // Computed on first read and cached; true if at least one equipment has a
                    // non-empty CONSTRAINTS_ID.
                    hasConstraintEquipment = MatchEquipments.Any(n => !string.IsNullOrEmpty(n.CONSTRAINTS_ID));
                }

                return hasConstraintEquipment.Value;
            }
        }

        private void SetLocations(List<string> locIds)
        {
            // Loads the rows for all ids in one query so IsMatchLocation and GroupByEquipment can
            // filter them in memory.
            locations = repo.GetByQuery<v_location_distinct_area>(n => locIds.Contains(n.LOC), true, true);
        }

        private List<equipment_management> Sort(List<equipment_management> equipments)
        {
            // Descending order on a bool puts true first, and LINQ sorting is stable, so equipment
            // with equal flags keep their incoming order. For example, [plain, module-only,
            // constrained] becomes [constrained, module-only, plain].
            return equipments.OrderByDescending(e => !string.IsNullOrEmpty(e.CONSTRAINTS_ID)) //约束设备排在无约束的设备前面
                                                    .ThenByDescending(e => !string.IsNullOrEmpty(e.MODULE)) //有模块的排前面
                                                    .ToList();
        }

        protected override void PreLoadData(string operation, List<string> locIds)
        {
            var tasks = taskRepo.GetTasksByLoc(locIds, Options.Filter).ToList();
            // With no tasks, an empty map is stored so that GetData returns empty lists rather
            // than reading an unset field.
            if (tasks.Count == 0)
            {
                dataGroupLocs = new Dictionary<string, List<ITaskData>>();
                return;
            }

            // Keyed by each task's GetMatchEquipmentLoc, which is the key GetData looks up.
            dataGroupLocs = tasks.GroupBy(n => n.GetMatchEquipmentLoc()).ToDictionary(n => n.Key, n => n.ToList());
        }

        protected override List<ITaskData> GetData(string locId)
        {
            // A location with no loaded tasks yields a new empty list, not null.
            if (!dataGroupLocs.ContainsKey(locId))
            {
                return new List<ITaskData>();
            }
            return dataGroupLocs[locId];
        }

        protected override List<PushDataGroupEquipment> GroupByEquipment(string locId, List<ITaskData> waitPushData)
        {
            var devices = this.MatchEquipments;

            // The provider registered under the task module's code preloads data for the whole
            // batch before constraints are checked. A failure there is logged and grouping
            // continues.
            if (HasConstraintEquipment) //有任何约束设备才提前加载约束数据
            {
                var deviceModule = deviceInteractiveTask.Module.Code();
                if (unity.IsRegistered<ITableDataProvide>(deviceModule))
                {
                    try
                    {
                        unity.Resolve<ITableDataProvide>(deviceModule).PreLoadData(waitPushData);
                    }
                    catch (Exception ex)
                    {
                        LogExExt.LogFullException("PreLoadData约束注册错误:", ex);
                    }
                }
            }

            var location = locations.FirstOrDefault(n => n.LOC == locId);
            var result = new List<PushDataGroupEquipment>();
            // A location without a loaded row cannot be matched to any equipment, so all its data
            // goes into one group with a null Equipment.
            if (location is null)
            {
                result.Add(new PushDataGroupEquipment { Equipment = null, Data = waitPushData });
                return result;
            }

            // currPushData holds the items not yet assigned, so each item ends up in at most one
            // group.
            var currPushData = new List<ITaskData>(waitPushData);
            // Equipment is tried in MatchEquipments order, so constrained equipment gets first
            // pick.
            foreach (var d in devices)
            {
                if (IsMatchLocation(location, d) && IsMatchModule(d))
                {
                    // Equipment without a constraint takes every remaining item.
                    var pendingPushData = currPushData.ToList();
                    if (!string.IsNullOrEmpty(d.CONSTRAINTS_ID)) //约束规则
                    {
                        pendingPushData = MatchConstraint(d.CONSTRAINTS_ID, pendingPushData);
                    }

                    if (pendingPushData.Count > 0)
                    {
                        result.Add(new PushDataGroupEquipment { Equipment = d, Data = pendingPushData });

                        // When an equipment took everything left, the loop stops, so no equipment
                        // after the first matching unconstrained one is tried. Example: with five
                        // items, constrained A accepts two, then unconstrained B receives the
                        // other three, giving groups A:2 and B:3.
                        if (pendingPushData.Count == currPushData.Count) //全部匹配完毕了
                        {
                            currPushData.Clear();
                            break;
                        }

                        // Items taken by this equipment are removed, using the items' default
                        // equality, before the next equipment is tried.
                        var matchPushDatasSet = pendingPushData.ToHashSet();
                        currPushData.RemoveAll(n => matchPushDatasSet.Contains(n));
                        if (currPushData.Count == 0) //没有要匹配的数据
                        {
                            break;
                        }
                    }
                }
            }

            // Any leftovers form a final group with a null Equipment; when no equipment matched,
            // this group holds all the data.
            if (currPushData.Count > 0)
            {
                result.Add(new PushDataGroupEquipment { Equipment = null, Data = currPushData });
            }

            return result;
        }

        /// <summary>
        /// 库位是否匹配设备执行范围
        /// </summary>
        /// <param name="location"></param>
        /// <param name="equ"></param>
        /// <returns></returns>
        /// <summary>
        /// The data that meets the equipment's constraint.
        /// </summary>
        private List<ITaskData> MatchConstraint(string constraintId, List<ITaskData> data)
        {
            // A manager is resolved on each call and loaded with the given constraint's details
            // before every item is filtered with IsMatch.
            var constraintMatchManager = unity.Resolve<SCM.WMS7.Service.Common.ConstraintMatch.ConstraintMatchManager>();
            constraintMatchManager.SetDetails(constraintId);
            return data.Where(n => constraintMatchManager.IsMatch(n)).ToList();
        }

        private bool IsMatchLocation(v_location_distinct_area location, equipment_management equ)
        {
            // Each non-empty scope field on the equipment adds an IN condition on the matching
            // location column, using its comma-separated values as given. For example,
            // EXECUTION_AREA "A1,A2" gives AREA_ID IN (A1, A2).
            var queryConditions = new List<ConditionItem>();
            if (!string.IsNullOrEmpty(equ.EXECUTION_AREA))
            {
                queryConditions.Add(new ConditionItem()
                {
                    Field = nameof(v_location_distinct_area.AREA_ID),
                    Value = equ.EXECUTION_AREA.Split(','),
                    Method = QueryMethod.IN
                });
            }

            if (!string.IsNullOrEmpty(equ.EXECUTION_STORAGE_AREA))
            {
                queryConditions.Add(new ConditionItem()
                {
                    Field = nameof(v_location_distinct_area.ZONE_ID),
                    Value = equ.EXECUTION_STORAGE_AREA.Split(','),
                    Method = QueryMethod.IN
                });
            }

            if (!string.IsNullOrEmpty(equ.POSITION_TYPE))
            {
                queryConditions.Add(new ConditionItem()
                {
                    Field = nameof(v_location_distinct_area.LOC_CATEGORY_SC),
                    Value = equ.POSITION_TYPE.Split(','),
                    Method = QueryMethod.IN
                });
            }

            if (!string.IsNullOrEmpty(equ.POSITION_PURPOSE))
            {
                queryConditions.Add(new ConditionItem()
                {
                    Field = nameof(v_location_distinct_area.LOC_USAGE_SC),
                    Value = equ.POSITION_PURPOSE.Split(','),
                    Method = QueryMethod.IN
                });
            }

            if (!string.IsNullOrEmpty(equ.POSITION_ATTRIBUTE))
            {
                queryConditions.Add(new ConditionItem()
                {
                    Field = nameof(v_location_distinct_area.LOC_FLAG),
                    Value = equ.POSITION_ATTRIBUTE.Split(','),
                    Method = QueryMethod.IN
                });
            }

            if (!string.IsNullOrEmpty(equ.TRAY_TYPE))
            {
                queryConditions.Add(new ConditionItem()
                {
                    Field = nameof(v_location_distinct_area.LPN_TYPE_SC),
                    Value = equ.TRAY_TYPE.Split(','),
                    Method = QueryMethod.IN
                });
            }

            if (!string.IsNullOrEmpty(equ.POSITION_GROUP))
            {
                queryConditions.Add(new ConditionItem()
                {
                    Field = nameof(v_location_distinct_area.LOC_GROUP),
                    Value = equ.POSITION_GROUP.Split(','),
                    Method = QueryMethod.IN
                });
            }

            if (!string.IsNullOrEmpty(equ.PASSAGE_ID))
            {
                // Passage ids are converted with ToDecimal and only values above zero are kept; if
                // none remain, no passage condition is added.
                decimal[] passageIds = equ.PASSAGE_ID.Split(',').Select(s => s.ToDecimal()).Where(w => w > 0).ToArray();
                if (!passageIds.IsEmpty())
                {
                    queryConditions.Add(new ConditionItem()
                    {
                        Field = nameof(v_location_distinct_area.PASSAGE),
                        Method = QueryMethod.IN,
                        Value = passageIds
                    });
                }
            }


            // Equipment with no scope fields set matches every location.
            if (queryConditions.Count == 0)
            {
                return true;
            }

            var conditions = new QueryModel
            {
                Items = queryConditions
            };
            // The conditions run in memory against the loaded rows with this location's LOC, and
            // the location matches if any of those rows passes.
            return locations.Where(w => w.LOC == location.LOC).ToList().AsQueryable().Where(conditions, "").Any();
        }

        private bool IsMatchModule(equipment_management equ)
        {
            // An empty MODULE matches any module. Otherwise the comma-separated list, with empty
            // entries dropped, must contain the current task's module code; for example, "M1,,M2"
            // matches M2.
            return string.IsNullOrEmpty(equ.MODULE) || equ.MODULE.Split(',', StringSplitOptions.RemoveEmptyEntries).Contains(deviceInteractiveTask.Module.Code());
        }
    }
}
