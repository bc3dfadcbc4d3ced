/*
 * Splits pick tasks into container-sized bundles according to a container rule. Split validates
 * the generation rule, its container rule and the task dimensions, matches one ContainerSetting
 * from the first task, sorts the tasks into picking order and hands them to SplitByLimit.
 * SplitByLimit fills one container at a time: it asks a capacity calculator how many units a task
 * is worth and asks the current arrangement how many units still fit. A task that only partly fits
 * is split, and the rest goes to the next container. Each validation failure raises a
 * BusinessException that carries the rule ids.
 */
using SCM.WMS7.Service.Common.DeviceInteractiveTask.AssignShippingPortLoc.Dimension;
using SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.ContainerArrange;
using SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.ContainerSettingMatch;
using SCM.WMS7.Service.Common.Processor.WavePickTaskProcess.TaskSplitStrategy.TaskContainerCapacity;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess
{
    /// <summary>
    /// Limits of one container type. A limit of zero or less counts as not set, and it is rejected
    /// for any limit the container rule enforces.
    /// </summary>
    public class ContainerSetting
    {
        /// <summary>
        /// 客户
        /// </summary>
        public string CUSTOMER_ID { get; set; }
        /// <summary>
        ///  容器类型
        /// </summary>
        public string TYPE { get; set; }
        /// <summary>
        /// 重量限制
        /// </summary>
        public decimal WEIGHT_LIMIT { get; set; }
        /// <summary>
        /// 体积限制
        /// </summary>
        public decimal VOLUME_LIMIT { get; set; }
        /// <summary>
        /// 种类数限制
        /// </summary>
        public decimal SKU_COUNT_LIMIT { get; set; }
        /// <summary>
        /// 是否是主容器
        /// </summary>
        public bool IsMainContaner { get; set; }
    }

    public partial class TaskSplitStrategyByContainerRule : TaskSplitStrategyBase
    {
        public TaskSplitStrategyByContainerRule(IWmsWorkContext unity) : base(unity)
        {
            this.ruleRelatedData = unity.Resolve<ITaskContainerRuleRelatedData>();
            this.locData = unity.Resolve<CacheLocationData>();
            this.containerSettingMatchFactory = unity.Resolve<IContainerSettingMatchFactory>();
            this.taskContainerCapacityFactory = unity.Resolve<ITaskContainerCapacityFactory>();
        }

        private ITaskContainerRuleRelatedData ruleRelatedData;
        private CacheLocationData locData;
        private IContainerSettingMatchFactory containerSettingMatchFactory;
        private ITaskContainerCapacityFactory taskContainerCapacityFactory;
        /// <summary>
        /// Kept so MatchContainerSetting can read the first task; it holds the list as given,
        /// before sorting.
        /// </summary>
        private List<WavePickTaskReturn> details;
        public override List<WavePickTaskInfo> Split(List<WavePickTaskReturn> details)
        {
            // Empty input returns no bundles before any rule is loaded, so none of the checks
            // below run.
            if (details.Count == 0)
            {
                return new List<WavePickTaskInfo>();
            }
            preProcess?.Exceute(details);
            this.details = details;
            // The container rule is registered first because the checks below read its id,
            // categories, limits and order from ruleRelatedData.
            ruleRelatedData.Register(rule.TASK_CONTAINER_RULE_ID);
            CheckExistRule();
            CheckHasContainerRule();
            var containerSetting = MatchContainerSetting();
            // Sorting yields a new list. SplitByLimit gets this sorted list and may append
            // split-off tasks to it.
            details = SortTasks(details);
            return SplitByLimit(containerSetting, details);
        }
        private ContainerSetting MatchContainerSetting()
        {
            var taskDimensions = rule.TASK_DIMENSION.Split(',').ToList();
            CheckAreaDimension(taskDimensions);
            CheckCustomerDimension(taskDimensions);
            CheckLocGroupDimension(taskDimensions);

            // Only the first task is matched, so one setting serves the whole list.
            var containerSetting = containerSettingMatchFactory.CreateMatch().Match(details.First());
            CheckHasContainerSetting(containerSetting);
            CheckContainerSettingLimit(containerSetting);
            return containerSetting;
        }
        /// <summary>
        /// Throws when the container rule's categories include area but the generation rule's
        /// dimensions lack the area field; the customer and location group checks below follow the
        /// same pattern.
        /// </summary>
        private void CheckAreaDimension(List<string> taskDimensions)
        {
            if (ruleRelatedData.Categories.Contains(ContainerRuleCategory.区域) == true
                && taskDimensions.Contains(TaskDimension.区域.Field()) == false)
            {
                throw new BusinessException(string.Format(C.R("生成规则[{0}]行号[{1}]维度没有区域,容器规则[{2}]范畴包含区域"),
                    rule.GENERATE_TASK_RULE_ID, rule.LINE_ID, ruleRelatedData.RuleId));
            }
        }
        private void CheckCustomerDimension(List<string> taskDimensions)
        {
            if (ruleRelatedData.Categories.Contains(ContainerRuleCategory.客户) == true
                && taskDimensions.Contains(TaskDimension.客户.Field()) == false)
            {
                throw new BusinessException(string.Format(C.R("生成规则[{0}]行号[{1}]维度没有客户,容器规则[{2}]范畴包含客户"),
                    rule.GENERATE_TASK_RULE_ID, rule.LINE_ID, ruleRelatedData.RuleId));
            }
        }
        private void CheckLocGroupDimension(List<string> taskDimensions)
        {
            if (ruleRelatedData.Categories.Contains(ContainerRuleCategory.货位组) == true
                && taskDimensions.Contains(TaskDimension.货位组.Field()) == false)
            {
                throw new BusinessException(string.Format(C.R("生成规则[{0}]行号[{1}]维度没有货位组,容器规则[{2}]范畴包含货位组"),
                    rule.GENERATE_TASK_RULE_ID, rule.LINE_ID, ruleRelatedData.RuleId));
            }
        }
        private void CheckHasContainerSetting(ContainerSetting containerSetting)
        {
            if (containerSetting == null)
            {
                throw new BusinessException(string.Format(C.R("容器规则[{0}]没有匹配到任何容器"), ruleRelatedData.RuleId));
            }
        }
        /// <summary>
        /// 限制设置是否有效
        /// </summary>
        /// <param name="containerSetting"></param>
        private void CheckContainerSettingLimit(ContainerSetting containerSetting)
        {
            // Only the limits the container rule lists are checked. For example, a rule that
            // limits weight throws when the setting's WEIGHT_LIMIT is 0, while an unset volume
            // passes if volume is not limited.
            if (ruleRelatedData.ContainerLimits.Contains(ContainerTaskLimit.体积) == true
                && containerSetting.VOLUME_LIMIT <= 0)
            {
                throw new BusinessException(string.Format(C.R("容器规则[{0}]限制体积,容器类型[{1}]没有设置体积"),
                    ruleRelatedData.RuleId, containerSetting.TYPE));
            }
            if (ruleRelatedData.ContainerLimits.Contains(ContainerTaskLimit.重量) == true
                && containerSetting.WEIGHT_LIMIT <= 0)
            {
                throw new BusinessException(string.Format(C.R("容器规则[{0}]限制重量,容器类型[{1}]没有设置重量"),
                    ruleRelatedData.RuleId, containerSetting.TYPE));
            }
            if (ruleRelatedData.ContainerLimits.Contains(ContainerTaskLimit.种类数) == true
                && containerSetting.SKU_COUNT_LIMIT <= 0)
            {
                throw new BusinessException(string.Format(C.R("容器规则[{0}]限制货品种类数,容器类型[{1}]没有设置种类数"),
                    ruleRelatedData.RuleId, containerSetting.TYPE));
            }
        }
        private void CheckExistRule()
        {
            if (rule == null)
            {
                throw new BusinessException(C.R("生成规则为空"));
            }
        }
        /// <summary>
        /// 生成规则是否有设置容器规则
        /// </summary>
        private void CheckHasContainerRule()
        {
            if (string.IsNullOrEmpty(ruleRelatedData.RuleId))
            {
                throw new BusinessException(string.Format(C.R("生成规则[{0}]行号[{1}]没有设置容器规则"),
                    rule.GENERATE_TASK_RULE_ID, rule.LINE_ID));
            }
            // A rule id that resolves to no rule order means the container rule no longer exists.
            if (ruleRelatedData.GetOrder() == null)
            {
                throw new BusinessException(string.Format(C.R("生成规则[{0}]行号[{1}]没有容器规则[{2}]不存在或已删除"),
                    rule.GENERATE_TASK_RULE_ID, rule.LINE_ID, ruleRelatedData.RuleId));
            }
        }
        /// <summary>
        /// 库位路线，货位逻辑，货品编码，件数 排序
        /// </summary>
        private List<WavePickTaskReturn> SortTasks(List<WavePickTaskReturn> details)
        {
            // Loads the locations of the distinct LOC values once.
            var locIds = details.Select(n => n.LOC).Distinct().ToList();
            var locs = locData.GetLocations(locIds).ToList();
            return details.Sort("LOC", locs.ToDictionary(n => n.LOC, n =>
                {
                    int num = 0;
                    // Non-numeric logical locations map to int.MaxValue so they sort after all
                    // numbered ones: "12" gives 12, "A3" gives int.MaxValue. Ties are broken by
                    // LOC, then SKU, then the larger PACK_QTY first.
                    if (!int.TryParse(n.PK_LOGICAL_LOC, out num))
                    {
                        return int.MaxValue;
                    }
                    return num;
                })).ThenBy(n => n.LOC)
                .ThenBy(n => n.SKU_ID)
                .ThenByDescending(n => n.PACK_QTY).ToList();
        }
        /// <summary>
        /// Greedy fill: tasks go into the current container until it cannot take one more unit,
        /// then a new container is opened.
        /// </summary>
        /// <summary>
        /// Opens a new, empty container of the setting and the task bundle that goes with it.
        /// </summary>
        private IContainerArrange CreateOneArrange(ContainerSetting containerSetting, List<WavePickTaskInfo> datas)
        {
            IContainerArrange arrange = new ContainerArrange();
            arrange.Init(containerSetting);
            // The new bundle is always the last in datas, and SplitByLimit adds the tasks put into
            // this container there.
            datas.Add(new WavePickTaskInfo { ContainerType = containerSetting.TYPE, ContainerVolumn = containerSetting.VOLUME_LIMIT });
            return arrange;
        }

        private List<WavePickTaskInfo> SplitByLimit(ContainerSetting containerSetting,
              List<WavePickTaskReturn> details)
        {
            var containerCapacityCalc = taskContainerCapacityFactory.Create();
            var datas = new List<WavePickTaskInfo>();
            // One container is opened up front, so the result holds at least one bundle.
            var arrange = CreateOneArrange(containerSetting, datas);
            var originalDetails = new List<WavePickTaskReturn>(details);
            // Stack pushes in list order, which leaves the last item on top, so the list is
            // reversed first to pop tasks in sorted order.
            originalDetails.Reverse();
            var stack = new Stack<WavePickTaskReturn>(originalDetails);
            // The capacity calculator may return several tasks as one unit; all of them are marked
            // here so their own later pops are skipped.
            var handledDetailSet = new HashSet<WavePickTaskReturn>();
            while (stack.Count > 0)
            {
                var d = stack.Pop();
                if (handledDetailSet.Contains(d))
                {
                    continue;
                }

                // The whole task list is passed along with the popped task, including parts split
                // off earlier.
                var capacity = containerCapacityCalc.CalcCapacity(d, details);
                foreach (var detailItem in capacity.Details)
                {
                    handledDetailSet.Add(detailItem);
                }
                var maxPutinQty = arrange.GetMaxPutinQty(capacity.Capacity);
                // If an empty container cannot take even one unit, the setting is too small, so
                // this throws instead of opening containers forever.
                CheckEmptyContainer(d, containerSetting, arrange, maxPutinQty);
                // A full container is replaced by a new one and the fit is asked again; the second
                // check throws if even the fresh container takes nothing.
                if (maxPutinQty == 0)
                {
                    arrange = CreateOneArrange(containerSetting, datas);
                    maxPutinQty = arrange.GetMaxPutinQty(capacity.Capacity);
                    CheckEmptyContainer(d, containerSetting, arrange, maxPutinQty);
                }

                // Capacity is counted in units, each worth PackQty; e.g. 3 units of pack 12 allow
                // 36 picked. With no quantity bound (only a SKU-count limit) everything fits.
                var availablePackQty = maxPutinQty == decimal.MaxValue ? decimal.MaxValue : maxPutinQty * capacity.Capacity.PackQty;
                //一部分需要到下一个容器,需要生成新的任务记录存在后续处理
                if (availablePackQty < d.PICKED_QTY)
                {
                    // The overflow becomes a new task. d keeps what fits, and the mapped copy
                    // takes the rest, is pushed to be popped next and joins details. For example,
                    // PICKED_QTY 50 with 36 available leaves 36 on d and 14 on the copy, which
                    // lands in the next container.
                    var nextD = AutoMapperTool.Map<WavePickTaskReturn, WavePickTaskReturn>(d);
                    d.PICKED_QTY = availablePackQty;
                    nextD.PICKED_QTY -= d.PICKED_QTY;
                    stack.Push(nextD);
                    details.Add(nextD);
                    //更新容量
                    containerCapacityCalc.Refresh(capacity.Capacity, maxPutinQty);
                }
                //放任务
                arrange.Putin(capacity.Capacity);
                datas.Last().details.AddRange(capacity.Details);
            }
            return datas;
        }
        private void CheckEmptyContainer(WavePickTaskReturn d,
            ContainerSetting containerSetting, IContainerArrange arrange, decimal maxPutinQty)
        {
            // Only an empty container with no room is an error; a partly filled one with no room
            // just leads to a new container.
            if (arrange.IsEmptyContainer && maxPutinQty == 0)
            {
                throw new BusinessException(string.Format(C.R("容器类型[{0}]设置有误,无法放下单个货品[{1}]包装[{2}]数量[{3}],库存批次[{4}]货位[{5}]LPN[{6}]"),
                      containerSetting.TYPE,
                      d.SKU_ID, d.PACK_ID, d.PACK_QTY, d.LOT, d.LOC, d.LPN_ID));
            }
        }
    }
}
