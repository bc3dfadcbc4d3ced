/*
 * Runs a replenishment workbench: it queries replenishment orders assigned to this workbench,
 * groups them into board tasks, and moves a single order through launch, callout and confirm.
 * Every query starts from BuildCommonConditions, which both the waiting-enqueue and the processing
 * condition builders extend. SetOrderId makes one order current by loading it into the
 * replenishment service and into relatedData; the status checks, OrderId, GetUdf and the quantity
 * check then read that order. Callout checks use a per-location-group task list that is cached on
 * this instance.
 */
using SCM.WMS7.DTO.Options;
using SCM.WMS7.DTO;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.ConvertValue;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Workbench;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.WorkbenchTaskData;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inv.Replenishment;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Extension;
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.Service.Inv.Replenishment;

namespace SCM.WMS7.Service.Common.Workbench
{
    public class ReplenishmentWorkbenchService : WorkbenchServiceBase, IReplenishmentWorkbenchService, IWorkbenchService
    {
        private IReplenishmentService service;
        private ILocationPickRouteService locGrouService;
        private IReplenishmentRelatedData relatedData;
        /// <summary>
        /// Location cache used as a cursor: Register selects the location that GetLocation then
        /// returns.
        /// </summary>
        private CacheLocationData locData;
        /// <summary>
        /// Code list whose Details are matched by SYS_CODE against order priorities and ranked by
        /// SEQ_NO.
        /// </summary>
        private SysCodeSetting prioritySetting;
        /// <summary>
        /// Filled the first time CheckTaskAllCallout sees a location group; this class never clears
        /// or refreshes it.
        /// </summary>
        private Dictionary<string, List<ReplenishmentWorkbenchTask>> locGroupTasks;
        public ReplenishmentWorkbenchService(IWmsWorkContext workContext, IReplenishmentService service, ILocationPickRouteService locGrouService, WMSCrudRepository repo, IReplenishmentRelatedData relatedData, CacheLocationData locData, BaseService fillService, CacheEquipmentManagementData equipmentManagementData)
            : base(repo, fillService, equipmentManagementData)
        {
            this.service = service;
            this.locGrouService = locGrouService;
            this.locData = locData;
            this.relatedData = relatedData;
            // The setting key is used exactly as spelled here.
            this.prioritySetting = new SysCodeSetting("ReplenishmentPriotity", workContext);
        }

        protected override Module Module
        {
            get { return Module.REPLENISHMENT; }
        }

        public override string TypeDescription
        {
            get { return "补货任务"; }
        }

        protected override string OrderId
        {
            get { return this.relatedData.OrderId; }
        }

        public override string OrderStatusField
        {
            // A property name rather than a value, so the base class can use it as a field name in
            // query conditions.
            get { return nameof(replenishment.REPLENISHMENT_STATUS_SC); }
        }

        public override string OrderIdField
        {
            get { return nameof(replenishment.REPLENISHMENT_ID); }
        }

        public override List<string> GetWaitingEnqueueOrderIds()
        {
            var query = this.BuildWaitingEnqueueConditions();
            // The filter is built as a QueryModel and applied to the queryable, so only the ids
            // are selected from the matching rows.
            var ids = this.repo.GetQueryableByQuery<replenishment>().Where(query).Select(n => n.REPLENISHMENT_ID).ToList();
            return ids;
        }

        private List<replenishment> GetRepAll(ReplenishmentWorkbenchStatus[] status)
        {
            var query = this.BuildProcessingConditions(status);
            var reps = this.repo.GetQueryableByQuery<replenishment>().Where(query).ToList();
            return reps;
        }

        public List<ReplenishmentWorkbenchTask> GetAll(params ReplenishmentWorkbenchStatus[] status)
        {
            // The status array is passed on unchanged; null or empty adds no status restriction in
            // BuildProcessingConditions.
            var reps = this.GetRepAll(status);
            var locIds = reps.Select(n => n.TO_LOC).Distinct().ToList();
            // All target locations are registered up front, before each row selects its own
            // location with Register inside the grouping key.
            this.locData.RegisterIds(locIds);
            var result = reps.GroupBy(n =>
                 {
                     // The key selector has side effects: it switches the location cursor and the
                     // current order to this row, so GetStatus reads this row's status. After
                     // GetAll returns, the current order is the last row grouped.
                     this.locData.Register(n.TO_LOC);
                     this.SetOrderId(n.REPLENISHMENT_ID);
                     // A null location group becomes the empty string, so rows without a group
                     // share one key with rows whose group is empty.
                     var locGroup = string.IsNullOrEmpty(this.locData.GetLocation().LOC_GROUP) ? string.Empty : this.locData.GetLocation().LOC_GROUP;
                     var status = this.GetStatus();
                     return new { LocGroup = locGroup, status, n.SKU_ID };
                 })
                .Select(n =>
                 {
                     // Priorities are compared as strings, with null treated as 0. For example,
                     // rows with PRIPRITY 2 and null give "2" and "0".
                     var priorities = n.Select(m => m.PRIPRITY.GetValueOrDefault().ToString()).Distinct().ToList();
                     var model = n.First();
                     // UDFs and SKU name come from the first row only. RepCalloutQty sums only
                     // rows that have a TRANSIT_LOC: rows of 5 (with transit) and 3 (without) give
                     // RepTaskQty 8 and RepCalloutQty 5. The shown Priority is the matched code
                     // with the lowest SEQ_NO, or null if none match.
                     return new ReplenishmentWorkbenchTask()
                     {
                         LocGroup = n.Key.LocGroup,
                         ReplenishmentIds = n.Select(m => m.REPLENISHMENT_ID).ToList(),
                         RepTaskQty = n.Sum(m => m.REP_TASK_QTY).GetValueOrDefault(),
                         RepCalloutQty = n.Where(f=>!string.IsNullOrEmpty(f.TRANSIT_LOC)).Sum(m => m.REP_TASK_QTY).GetValueOrDefault(),
                         RepConfirmQty = n.Sum(m => m.REP_CONFIRM_QTY).GetValueOrDefault(),
                         //补货看板展示的优先级取优先级设置的第一个优先级
                         Priority = this.prioritySetting.Details.Where(g => priorities.Contains(g.SYS_CODE)).OrderBy(h => h.SEQ_NO)?.FirstOrDefault()?.SYS_CODE_DESCR_CH,
                         RepUdf1 = model.REP_UDF1,
                         RepUdf2 = model.REP_UDF2,
                         RepUdf3 = model.REP_UDF3,
                         RepUdf4 = model.REP_UDF4,
                         RepUdf5 = model.REP_UDF5,
                         CreatedDate = n.Min(m => m.CREATED_DATE).GetValueOrDefault(),
                         SkuName = model.SKU_NAME,
                         SkuId = n.Key.SKU_ID
                     };
                 }).ToList();
            // Sort rank for each status ordinal code: 正在补货 first, then 等待呼叫, 重补, 等待排队, and 配置中任务
            // last.
            var statusOverride = new Dictionary<string, int> { { ReplenishmentWorkbenchStatus.正在补货.OrdinalCode(), 1 }, { ReplenishmentWorkbenchStatus.等待呼叫.OrdinalCode(), 2 }, { ReplenishmentWorkbenchStatus.重补.OrdinalCode(), 3 }, { ReplenishmentWorkbenchStatus.等待排队.OrdinalCode(), 4 }, { ReplenishmentWorkbenchStatus.配置中任务.OrdinalCode(), 5 } };
            return this.Sort(result, statusOverride, Utility.MapField(StatusField.Name, NamedMethod.Description, NamedMethod.OrdinalCode));
        }

        /// <summary>
        /// Detail view for one location group. Locations are resolved first, then the
        /// replenishments that target them, which are grouped into one task per tracking key.
        /// </summary>
        public List<ReplenishmentWorkbenchTask> GetReplenishments(string locGroup, string skuId, string toLoc, ReplenishmentWorkbenchStatus[] status = null, QueryModel toLocConditions = null, QueryModel queryModel = null)
        {
            if (string.IsNullOrEmpty(locGroup))
            {
                // Without a location group there is nothing to scope the location query, so the
                // result is empty.
                return new List<ReplenishmentWorkbenchTask>();
            }
            var locQueryable = this.repo.GetQueryableByQuery<location>(n => n.LOC_GROUP == locGroup, false);
            if (!string.IsNullOrEmpty(toLoc))
            {
                locQueryable = locQueryable.Where(n => n.LOC == toLoc);
            }

            // Extra location conditions narrow the same location query, alongside the optional
            // exact toLoc.
            if (toLocConditions != null)
            {
                locQueryable = locQueryable.Where(toLocConditions);
            }
            var tolocIds = locQueryable.Select(n => n.LOC).ToList();
            // If no location matches, the method returns before querying replenishments.
            if (tolocIds.Count == 0)
            {
                return new List<ReplenishmentWorkbenchTask>();
            }

            // A null status array adds no In filter, so every processing status except 补货完成 is
            // included.
            var conditions = this.BuildProcessingConditions(status);
            var repQuery = this.repo.GetQueryableByQuery<replenishment>(n => tolocIds.Contains(n.TO_LOC), false);
            if (!string.IsNullOrEmpty(skuId))
            {
                repQuery = repQuery.Where(n => n.SKU_ID == skuId);
            }
            if (queryModel != null)
            {
                // The caller's conditions are appended to the processing condition list and
                // applied in the same Where.
                conditions.Items.AddRange(queryModel.Items);
            }
            var reps = repQuery.AsNoTracking().Where(conditions).ToList();
            if (reps.Count == 0)
            {
                return new List<ReplenishmentWorkbenchTask>();
            }
            // The grouping key is the configured tracking fields plus owner, SKU and TO_LOC.
            // Because TO_LOC is part of the key, each task's Locs holds exactly one location.
            var fields = Options.TrackingFields ?? new List<string>();
            fields.Add(nameof(replenishment.OWNER_ID));
            fields.Add(nameof(replenishment.SKU_ID));
            fields.Add(nameof(replenishment.TO_LOC));
            var result = reps.GroupBy(n => CommonMethod.GenerateUniqueKey(n, fields.ToArray()))
                .Select(n =>
                {
                    // LPN, case, owner, SKU and lot attributes are taken from the first row of the
                    // group.
                    var model = n.First();
                    var task = new ReplenishmentWorkbenchTask() { LocGroup = locGroup };
                    task.Locs = n.Select(m => m.TO_LOC).Distinct().ToList();
                    task.ReplenishmentIds = n.Select(m => m.REPLENISHMENT_ID).ToList();
                    // Ids of rows that have a TRANSIT_LOC; CheckTaskAllCallout subtracts these
                    // from ReplenishmentIds to list the tasks not yet called out.
                    task.CalloutReplenishmentIds = n.Where(d => !string.IsNullOrEmpty(d.TRANSIT_LOC)).Select(m => m.REPLENISHMENT_ID).ToList();
                    task.LpnId = model.FROM_LPN_ID;
                    task.CaseId = model.FROM_CASE_ID;
                    task.OwnerId = model.OWNER_ID;
                    task.SkuId = model.SKU_ID;
                    task.SkuName = model.SKU_NAME;
                    task.Lot = new LotAttributeEditDTO();
                    task.Lot.Extend(model);
                    task.RepTaskQty = n.Sum(m => m.REP_TASK_QTY).GetValueOrDefault();
                    task.RepCalloutQty = n.Where(e=>!string.IsNullOrEmpty(e.TRANSIT_LOC)).Sum(m => m.REP_TASK_QTY).GetValueOrDefault();
                    task.RepConfirmQty = n.Sum(m => m.REP_CONFIRM_QTY).GetValueOrDefault();
                    return task;
                }).ToList();
            return result;
        }

        /// <summary>
        /// Waiting-enqueue means the base conditions, plus the common workbench and target-location
        /// filters, plus an order status that is neither Conmplete nor Closed.
        /// </summary>
        protected override QueryModel BuildWaitingEnqueueConditions()
        {
            var query = base.BuildWaitingEnqueueConditions();
            var commonQuery = this.BuildCommonConditions();
            query.Items.AddRange(commonQuery.Items);

            query.Items.Add(new ConditionItem()
            {
                Field = this.OrderStatusField,
                Method = QueryMethod.NotIn,
                Value = new string[] { ReplenishmentStatus.Conmplete.ToString(), ReplenishmentStatus.Closed.ToString() }
            });
            return query;
        }

        private QueryModel BuildProcessingConditions(ReplenishmentWorkbenchStatus[] status = null)
        {
            var conditions = this.BuildCommonConditions();
            // Finished workbench tasks (补货完成) are always excluded, whatever statuses the caller
            // asks for.
            conditions.Items.Add(new ConditionItem()
            {
                Field = this.StatusField.Name,
                Method = QueryMethod.NotEqual,
                Value = ReplenishmentWorkbenchStatus.补货完成.OrdinalCode()
            });
            if (!status.IsEmpty())
            {
                conditions.Items.Add(new ConditionItem()
                {
                    Field = this.StatusField.Name,
                    Method = QueryMethod.In,
                    Value = status.Select(n => n.OrdinalCode()).ToArray()
                });
            }
            // GetTasks sets this flag, and nothing in this class resets it, so later processing
            // queries on the same instance take this branch.
            if (this.IsIncludeNotInEnqueueTask)
            {
                // Two status items carry OrGroup tags "<field>,1" and "<field>,2": the first has
                // no Value and the second has the empty string. How the query engine combines
                // OrGroup items decides which rows they admit.
                conditions.Items.Add(new ConditionItem()
                {
                    Field = this.StatusField.Name,
                    OrGroup = $"{this.StatusField.Name},1"
                });
                conditions.Items.Add(new ConditionItem()
                {
                    Field = this.StatusField.Name,
                    Value = string.Empty,
                    OrGroup = $"{this.StatusField.Name},2"
                });
            }
            else
            {
                // Without the flag, both a missing status value and an empty one are excluded, so
                // only orders that already have a workbench status are returned.
                conditions.Items.Add(new ConditionItem()
                {
                    Field = this.StatusField.Name,
                    Method = QueryMethod.NotEqual
                });
                conditions.Items.Add(new ConditionItem()
                {
                    Field = this.StatusField.Name,
                    Method = QueryMethod.NotEqual,
                    Value = string.Empty
                });
            }
            return conditions;
        }

        protected override QueryModel BuildCommonConditions()
        {
            var conditions = new QueryModel();
            // Only orders whose WORKBENCH equals this workbench's Id are included.
            conditions.Items.Add(new ConditionItem()
            {
                Field = nameof(replenishment.WORKBENCH),
                Value = this.Id
            });
            // TO_LOC must be neither empty nor missing, because grouping and location lookup key
            // on it.
            conditions.Items.Add(new ConditionItem()
            {
                Field = nameof(replenishment.TO_LOC),
                Method = QueryMethod.NotEqual,
                Value = string.Empty
            });
            conditions.Items.Add(new ConditionItem()
            {
                Field = nameof(replenishment.TO_LOC),
                Method = QueryMethod.NotEqual
            });
            conditions.Items.Add(new ConditionItem()
            {
                Field = nameof(replenishment.REPLENISHMENT_STATUS_SC),
                Method = QueryMethod.NotIn,
                Value = new string[]
                {
                    ReplenishmentStatus.Conmplete.ToString(),
                    ReplenishmentStatus.Closed.ToString()
                }
            });
            return conditions;
        }

        /// <summary>
        /// Must run before status checks, Confirm or GetUdf, because those read the order that
        /// relatedData registers here. Init is called before CheckExist because CheckExist works on
        /// the order Init loaded.
        /// </summary>
        public override void SetOrderId(string orderId)
        {
            this.service.Init(orderId);
            this.service.CheckExist();
            this.relatedData.Register(orderId);
        }

        protected override object GetUdf()
        {
            return this.relatedData.GetOrder();
        }

        protected override Type GetUdfType()
        {
            return typeof(replenishment);
        }

        protected override string GetOrderWorkbench()
        {
            return this.relatedData.GetOrder().WORKBENCH;
        }

        protected override string GetStatusDescription()
        {
            var status = this.GetStatus();
            // The status code is resolved as a PutawayWorkbenchStatus first; only if that gives
            // null is it resolved as a WorkbenchStatus.
            return status.ToCodeEnum<PutawayWorkbenchStatus>()?.GetDescription() ?? status.ToCodeEnum<WorkbenchStatus>()?.GetDescription();
        }

        protected override void RemoveWorkbenchFlag()
        {
            // Clears the workbench assignment on the loaded order and passes it to
            // AutoFillModelData; the change is made on the order held by relatedData.
            this.relatedData.GetOrder().WORKBENCH = null;
            this.fillService.AutoFillModelData(this.relatedData.GetOrder());
        }

        /// <summary>
        /// The checks run in order: the order exists, it belongs to this workbench, and its status
        /// is 等待执行. Only then is the location group tagged and the status moved to 等待呼叫.
        /// </summary>
        public void Launch(string locGroup)
        {
            this.CheckExist();
            this.CheckMatchWorkbench();
            var status = this.GetStatus();
            this.CheckCanLaunch(status);
            this.locGrouService.Init(locGroup);
            // The task tag is set only when the location group exists and its warehouse status
            // equals the 平库补货任务 code.
            if (this.locGrouService.Order != null && this.locGrouService.Order.LOC_GROUP_WH_STATUS == ContainerLocation.平库补货任务.OrdinalCode())
            {
                this.locGrouService.SetTaskTag(this.Id);
            }
            this.SetStatus(ReplenishmentWorkbenchStatus.等待呼叫.OrdinalCode());
        }

        /// <summary>
        /// Moves the order from 等待呼叫 to 正在补货, but only once every 等待呼叫 task in its location group
        /// has been called out.
        /// </summary>
        public void Callout(string locGroup)
        {
            this.CheckExist();
            this.CheckMatchWorkbench();
            this.CheckCanCallout();
            this.CheckTaskAllCallout(locGroup);
            this.SetStatus(ReplenishmentWorkbenchStatus.正在补货.OrdinalCode());
        }

        private void CheckTaskAllCallout(string locGroup)
        {
            if(this.locGroupTasks == null)
            {
                this.locGroupTasks = new Dictionary<string, List<ReplenishmentWorkbenchTask>>();
            }
            if (!this.locGroupTasks.ContainsKey(locGroup))
            {
                // Loads the group's 等待呼叫 tasks once; later calls for the same group reuse this
                // list even if the orders have changed since.
                this.locGroupTasks.Add(locGroup, this.GetReplenishments(locGroup, null, null, new ReplenishmentWorkbenchStatus[] { ReplenishmentWorkbenchStatus.等待呼叫 }));
            }
            var tasks = this.locGroupTasks[locGroup];
            // Compares total task quantity with total quantity that has a transit location. Tasks
            // totalling 8 with callout 5 throw, listing the ids that have no TRANSIT_LOC.
            if (tasks.Sum(n => n.RepTaskQty) != tasks.Sum(n => n.RepCalloutQty))
            {
                var unCallouts = tasks.SelectMany(n => n.ReplenishmentIds.Except(n.CalloutReplenishmentIds)).ToList();
                throw new BusinessException(string.Format("{0}[{1}]{2}[{3}]下架任务还未完成".R(), "LOC_GROUP".R(), locGroup, this.TypeDescription.R(), unCallouts.Plain()));
            }
        }

        /// <summary>
        /// Allowed only in 正在補货 or 重补 and only for the full task quantity. After both checks pass,
        /// the replenishment service performs the confirm.
        /// </summary>
        public void Confirm(decimal qty)
        {
            this.CheckExist();
            this.CheckMatchWorkbench();
            this.CheckCanConfirm();
            this.CheckConfirmQtyMatch(qty);
            this.service.Confirm(qty);
        }

        private void CheckConfirmQtyMatch(decimal qty)
        {
            // An exact decimal comparison: with REP_TASK_QTY 10, confirming 9.5 or 11 throws.
            if (this.relatedData.GetOrder().REP_TASK_QTY != qty)
            {
                throw new BusinessException(string.Format("{0}[{1}]必须按照{2}确认".R(), "REPLENISHMENT_ID".R(), this.OrderId, "REP_TASK_QTY".R()));
            }
        }

        private void CheckCanLaunch(string status)
        {
            this.CheckStatus(status, WorkbenchStatus.等待执行);
        }

        private void CheckCanCallout()
        {
            this.CheckStatus(ReplenishmentWorkbenchStatus.等待呼叫);
        }

        private void CheckCanConfirm()
        {
            this.CheckStatus(ReplenishmentWorkbenchStatus.正在补货, ReplenishmentWorkbenchStatus.重补);
        }

        protected void CheckStatus(params ReplenishmentWorkbenchStatus[] validStatus)
        {
            // A status code that maps to no ReplenishmentWorkbenchStatus gives null and is
            // rejected just like a status outside validStatus.
            var status = this.GetStatus().ToCodeEnum<ReplenishmentWorkbenchStatus>();
            if (status == null || status.Value.IsNotIn(validStatus))
            {
                throw new BusinessException(string.Format("{0}[{1}]{2}[{3}]不是{4}".R(), this.TypeDescription.R(), this.OrderId, "执行状态".R(), this.GetStatusDescription(), validStatus.Select(n => n.GetDescription()).Plain()));
            }
        }

        public override WorkbenchOptions InitOptions(equipment_management equ)
        {
            // The status field name comes from the equipment's replenishment workbench config. If
            // there is no config, StatusField is null.
            var equConfig = this.equipmentManagementData.GetReplenishmentWorkBenchConfig(equ.EQUIPMENT_CODE);
            var options = new WorkbenchOptions()
            {
                StatusField = equConfig?.EXECUTE_STATUS_TAG
            };
            return options;
        }

        public override List<string> GetOrderIds(List<IWorkbenchTaskData> workbenchTaskDatas)
        {
            // Every item must be a replenishment entity; any other IWorkbenchTaskData throws
            // InvalidCastException at the cast.
            return workbenchTaskDatas.Select(n => ((replenishment)n).REPLENISHMENT_ID).ToList();
        }

        public override List<string> GetSkuIds(List<string> orderIds)
        {
            // Returns each distinct SKU of the given orders once.
            return this.repo.GetQueryableByQuery<replenishment>(n => orderIds.Contains(n.REPLENISHMENT_ID), false).Select(n => n.SKU_ID).Distinct().ToList();
        }

        public override List<IWorkbenchTaskData> SearchTasks(QueryModel orderQuery, PageInfo pageInfo)
        {
            var search = new SearchParameters();
            search.QueryModel = orderQuery;
            search.PageInfo = pageInfo;
            // Searches the v_replenishment view with paging, then reloads the matching
            // replenishment entities by id, because callers expect replenishment rows as
            // IWorkbenchTaskData.
            var reps = this.repo.Search<v_replenishment>(search).ToList();
            var tasks = this.GetTaskDatas(reps);
            return tasks;
        }

        public override List<IWorkbenchTaskData> GetTasks(params WorkbenchStatus[] status)
        {
            // Makes processing queries include orders not yet enqueued; the flag stays set on this
            // instance.
            this.IsIncludeNotInEnqueueTask = true;
            // Statuses are converted by ordinal value, so each WorkbenchStatus maps to the
            // ReplenishmentWorkbenchStatus with the same Ordinal().
            var reps = this.GetRepAll(status.Select(n => (ReplenishmentWorkbenchStatus)n.Ordinal()).ToArray()).Cast<IWorkbenchTaskData>().ToList();
            return reps;
        }

        private List<IWorkbenchTaskData> GetTaskDatas(List<v_replenishment> vreps)
        {
            var repIds = vreps.Select(n => n.REPLENISHMENT_ID).ToList();
            var datas = this.repo.GetByQuery<replenishment>(n => repIds.Contains(n.REPLENISHMENT_ID),true,false).Cast<IWorkbenchTaskData>().ToList();
            return datas;
        }
    }
}
