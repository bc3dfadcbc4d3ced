/*
 * Assigns workbenches to warehouse tasks by following a workstation assignment rule that Init
 * registers in the shared rule data, which every later step reads. Assign first validates the rule
 * header. It then walks the rule's active lines by execution order and line id. For each line it
 * checks the task dimension against the rule's module and loads the admitted equipment. It then
 * fetches tasks that have no workbench yet, filters and preloads them, groups them by dimension,
 * lets the strategy facade compute a workbench per group, and writes that workbench onto each
 * task. A line with no equipment, tasks, groups or results is skipped, while a failed check throws
 * a BusinessException that ends the whole run.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Attributes;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Enum.WorkBench;
using SCM.WMS7.DTO.Workbench;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.WorkbenchTaskData;
using SCM.WMS7.Service.Common.Cache.Rule;
using SCM.WMS7.Service.Common.Workbench.Assign.StrategyFacade;
using SCM.WMS7.Service.Common.Workbench.Assign.TaskDataProvider;
using SCM.WMS7.Service.Common.Workbench.Assign.TaskDimension;
using SCM.WMS7.Service.Common.Workbench.Assign.TaskFilter;
using SCM.WMS7.Service.Implementation.Stock;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Workbench.Assign
{
    public partial class AssignWorkbenchProcessor : IAssignWorkbenchProcessor
    {
        /// <summary>
        /// The collaborators are injected once. ruleRelatedData holds the rule registered by Init,
        /// while facade and assignWorkbenchOrderDataPreLoad are re-initialised for each rule line,
        /// so their state belongs to the line currently being processed.
        /// </summary>
        private IWmsWorkContext workContext;
        private CrudRepositoryBase repo;
        private IWorkstationAssignmentRuleRelatedData ruleRelatedData;
        private IStrategyFacade facade;
        private IWorkbenchServiceFactory workbenchServiceFactory;
        private ITaskDataProviderFactory taskDataProviderFactory;
        private ITaskDimensionFactory taskDimensionFactory;
        private ITaskFilterFactory taskFilterFactory;
        private BaseService fillService;
        private IAssignWorkbenchOrderDataPreLoadProcessor assignWorkbenchOrderDataPreLoad;


        public AssignWorkbenchProcessor(IWmsWorkContext workContext
            , CrudRepositoryBase repo
            , IWorkstationAssignmentRuleRelatedData ruleRelatedData
            , IStrategyFacade facade
            , IWorkbenchServiceFactory workbenchServiceFactory
            , ITaskDataProviderFactory taskDataProviderFactory
            , ITaskDimensionFactory taskDimensionFactory
            , BaseService fillService
            , ITaskFilterFactory taskFilterFactory
            , IAssignWorkbenchOrderDataPreLoadProcessor assignWorkbenchOrderDataPreLoad)
        {
            this.workContext = workContext;
            this.repo = repo;
            this.ruleRelatedData = ruleRelatedData;
            this.facade = facade;
            this.workbenchServiceFactory = workbenchServiceFactory;
            this.taskDataProviderFactory = taskDataProviderFactory;
            this.taskDimensionFactory = taskDimensionFactory;
            this.fillService = fillService;
            this.taskFilterFactory = taskFilterFactory;
            this.assignWorkbenchOrderDataPreLoad = assignWorkbenchOrderDataPreLoad;
        }

        /// <summary>
        /// Exposes the same fill service instance that AssignWorkbench uses to auto-fill each task
        /// after its WORKBENCH is set.
        /// </summary>
        public BaseService FillService
        {
            get
            { return this.fillService; }
        }

        public void Init(string ruleId)
        {
            // Must run before Assign, because every check and the line loop read the order and its
            // details from ruleRelatedData for this rule id.
            this.ruleRelatedData.Register(ruleId, null);
        }

        public void Assign()
        {
            //检查规则是否存在
            CheckRuleExist();

            //检查规则是否启用
            CheckRuleIsActive();

            //检查规则是否为空
            CheckRuleModuleEmpty();

            //检查规则下是否有明细
            CheckHasRuleDetails();

            //遍历明细
            foreach (var detail in this.ruleRelatedData.GetDetails()
                        .Where(n => n.IS_ACTIVE == "Y")
                        .OrderBy(n => n.EXECUTION_ORDER)
                        .ThenBy(n => n.LINE_ID)
                        .ToList())
            {
                /*
                 * 规则归属模块与任务维度匹配检查
                 * 如规则归属模块为出库，任务维度只能包含与出库相关的任务维度
                 * 常规单据模块与混合单据模块归属出库
                 * 每种模块可用的任务维度都相互独立。*/
                CheckTaskDimensionMatchModule(this.ruleRelatedData.GetOrder(), detail);

                //如果为出库，根据工作台类型，获得有权限的设备列表
                List<equipment_management> equipments = GetEquipments(this.ruleRelatedData.GetOrder(), detail);
                // With no admitted equipment there is nothing to assign to, so the line is skipped
                // silently instead of failing the whole rule.
                if (equipments.Count == 0)
                {
                    continue;
                }

                //创建工作台操作服务
                var workbenchService = this.workbenchServiceFactory.CreateService(this.ruleRelatedData.GetOrder().MODULE.ToEnum<Module>().Value, detail.TASK_DIMENSION);
                //创建任务数据提供者
                var taskDataProvider = this.taskDataProviderFactory.CreateProvide(detail, workbenchService);
                //根据规则单头界面中选择的未组波次单据（前提是可以查询出来），将对应的任务明细自动组波
                //排出，已分配工作台的明细，仍可以参与组波（工作台为空）
                var tasks = taskDataProvider.GetTaskDatas(equipments).Where(n => string.IsNullOrEmpty(n.WORKBENCH)).ToList();
                // Only tasks whose WORKBENCH is still empty were kept above, so a task that
                // already holds a workbench is never reassigned; if none remain, the line is
                // skipped.
                if (tasks.Count == 0)
                {
                    continue;
                }

                //任务过滤器
                tasks = this.taskFilterFactory.CreateFilter(detail).Filter(tasks);

                //订单预加载
                assignWorkbenchOrderDataPreLoad.Init(ruleRelatedData.GetOrder(), detail, workbenchService, tasks);
                // Init supplies this line's rule, detail, service and filtered task list, so
                // PreLoad has to follow it.
                assignWorkbenchOrderDataPreLoad.PreLoad();
                // This check comes after filtering, so a filter that removes every task also skips
                // the line.
                if (tasks.Count == 0)
                {
                    continue;
                }

                //创建任务明细分组器
                var results = taskDimensionFactory.Create(detail, workbenchService).Group(tasks);
                // Grouping by the line's task dimension can produce no groups, and then the facade
                // has nothing to calculate.
                if (results.Count == 0)
                {
                    continue;
                }

                //设置分配工作台策略提供者（当前明细、任务明细提供者、可用工作台服务）
                this.facade.Init(detail, taskDataProvider, workbenchService);

                //计算工作台
                var assignResults = this.facade.Calculator(equipments, results);
                // The facade was initialised with this line's detail, task provider and service
                // just before Calculator, so the results belong to the current line; an empty
                // result list skips assignment.
                if (assignResults.Count == 0)
                {
                    continue;
                }

                //分配工作台
                AssignWorkbench(detail, assignResults);
            }
        }

        /// <summary>
        /// This check runs first because the later checks dereference GetOrder() without testing it
        /// for null.
        /// </summary>
        private void CheckRuleExist()
        {
            if (this.ruleRelatedData.GetOrder() == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R(nameof(SCM.WMS7.DTO.Attributes.NODENAME.WS_ASSIGNMENT_RULE_ID)), this.ruleRelatedData.RuleId));
            }
        }

        /// <summary>
        /// The workbench equipment of the rule's module (equipment_management.MODULE) that the line's equipment
        /// constraint admits (as its order constraint admits its orders, ConfigureTaskDataProvider), ordered by equipment id.
        /// </summary>
        private List<equipment_management> GetEquipments(workstation_assignment_rule rule, workstation_assignment_rule_detail detail)
        {
            var equipments = this.repo.GetQueryableByQuery<equipment_management>(n => n.MODULE == rule.MODULE);
            // Without an equipment constraint id, every equipment of the rule's module is used;
            // otherwise the constraint's details are turned into a search predicate that narrows
            // the query.
            if (!string.IsNullOrEmpty(detail.EQUIPMENT_CONSTRAINT_ID))
            {
                equipments = equipments.Where(this.workContext.Resolve<SCM.WMS7.Service.IService.IConstraintService>()
                    .GetDetailsById(detail.EQUIPMENT_CONSTRAINT_ID)
                    .ToRuleSetValue(false)
                    .ToSearchQuery());
            }
            // Ordering by EQUIPMENT_ID hands the task provider and the facade the equipment in a
            // stable order.
            return equipments.OrderBy(n => n.EQUIPMENT_ID).ToList();
        }

        private void CheckRuleIsActive()
        {
            if (this.ruleRelatedData.GetOrder().IS_ACTIVE != "Y")
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]未启用"), C.R(nameof(SCM.WMS7.DTO.Attributes.NODENAME.WS_ASSIGNMENT_RULE_ID)), this.ruleRelatedData.RuleId));
            }
        }

        private void CheckRuleModuleEmpty()
        {
            if (string.IsNullOrEmpty(this.ruleRelatedData.GetOrder().MODULE))
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}不能为空"), C.R(nameof(SCM.WMS7.DTO.Attributes.NODENAME.WS_ASSIGNMENT_RULE_ID)), this.ruleRelatedData.RuleId, C.R(nameof(SCM.WMS7.DTO.Attributes.NODENAME.MODULE))));
            }
        }

        private void CheckHasRuleDetails()
        {
            // Only lines with IS_ACTIVE equal to Y count, the same filter the Assign loop uses, so
            // a rule whose lines are all inactive fails here.
            if (!this.ruleRelatedData.GetDetails().Where(n => n.IS_ACTIVE == "Y").Any())
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]没有启用的规则明细"), C.R(nameof(SCM.WMS7.DTO.Attributes.NODENAME.WS_ASSIGNMENT_RULE_ID)), this.ruleRelatedData.RuleId));
            }
        }
        private void CheckTaskDimensionMatchModule(workstation_assignment_rule rule
            , workstation_assignment_rule_detail detail)
        {
            var m = rule.MODULE.ToEnum<Module>().Value;
            var td = detail.TASK_DIMENSION.ToEnum<WorkBenchTaskDimension>().Value;
            //检查维度是否引用具体模块
            Module? rm = GetReferenceModule(td);
            // A dimension without a ReferenceModuleAttribute yields null and is rejected just like
            // a mismatch. The exception ends the whole Assign loop, and lines processed earlier
            // have already set WORKBENCH on their tasks.
            if (rm == null || rm != m)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]的{2}与{3}不匹配")
                    , C.R(nameof(SCM.WMS7.DTO.Attributes.NODENAME.WS_ASSIGNMENT_RULE_ID)), this.ruleRelatedData.RuleId
                    , C.R(nameof(SCM.WMS7.DTO.Attributes.NODENAME.MODULE)), C.R(nameof(SCM.WMS7.DTO.Attributes.NODENAME.TASK_DIMENSION))));
            }
        }

        /// <summary>
        /// 获得引用模块名
        /// </summary>
        private Module? GetReferenceModule(WorkBenchTaskDimension taskDimension)
        {
            //利用反射获得特性
            var attr = typeof(WorkBenchTaskDimension)
                .GetField(taskDimension.Code())
                .GetCustomAttributes(typeof(ReferenceModuleAttribute), false);
            // The enum field is looked up by the name returned from Code(), and only the first
            // ReferenceModuleAttribute on it is read.
            if (attr != null && attr.Any())
            {
                return ((ReferenceModuleAttribute)attr[0]).Moudule;
            }

            return null;
        }

        private void AssignWorkbench(workstation_assignment_rule_detail detail, List<AssignWorkbenchResult> results)
        {
            // Every task in every group of a result receives that result's workbench; a task that
            // appears in more than one result keeps the workbench of the last one.
            foreach (var r in results)
            {
                foreach (var gt in r.GroupTasks)
                {
                    foreach (var t in gt.Tasks)
                    {
                        t.WORKBENCH = r.Workbench;
                        // Auto-fill runs only after WORKBENCH has been set on the task, so the
                        // filled data sees the new workbench.
                        this.FillService.AutoFillModelData(t);
                    }
                }
            }
        }

        private WorkBenchOrderType GetWorkBenchType(workstation_assignment_rule_detail detail)
        {
            var dimension = detail.TASK_DIMENSION.ToEnum<WorkBenchTaskDimension>().Value;

            // The array is rebuilt on every call and indexed by the dimension's ordinal, which is
            // why the assignments below must follow the enum's declaration order.
            var map = new WorkBenchOrderType[Enum.GetValues(typeof(WorkBenchOrderType)).Length];
            //这里的顺序与枚举的定义一定要一致
            map[WorkBenchTaskDimension.SO.Ordinal()] = WorkBenchOrderType.outbound;
            map[WorkBenchTaskDimension.EXTD01.Ordinal()] = WorkBenchOrderType.NS_outbound;
            map[WorkBenchTaskDimension.UA.Ordinal()] = WorkBenchOrderType.inbound;
            map[WorkBenchTaskDimension.OA.Ordinal()] = WorkBenchOrderType.NS_inbound;
            map[WorkBenchTaskDimension.EXTD900.Ordinal()] = WorkBenchOrderType.stock;

            // For example, SO maps to outbound; a dimension with no assignment above returns the
            // array element's default value.
            return map[dimension.Ordinal()];
        }
    }
}
