/*
 * Builds wave pick tasks for a set of shipping orders from the cached task generation rule. A
 * caller sets the orders with Init and may add a line filter and a data-set processor, then calls
 * Exceute. Exceute validates the inputs and walks the rule's active details in execution order.
 * For each detail, a rule-specific detail process drops lines that already have tasks, and the
 * remaining lines are grouped, merged and split. CreatePickTask then inserts a wave_pick_task and
 * its wave_pick_task_detail rows into the shared unit of work, and the source lines are marked as
 * tasked. Subclasses can add checks through Validate and extra task fields through FillTaskData.
 */
using SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.Contract.Common.EntityDtos;
using SCM.Contract.WebWork;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.BusinessFunctionData.Collect;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.ParseConditon;
using SCM.WMS7.Service.Common.RequestMessage;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess
{
    /// <summary>
    /// 拣货任务生成器
    /// </summary>
    public partial class GeneratePickTaskProcessorBase
    {
        /// <summary>
        /// Work context used to resolve the repositories and services below and to construct the
        /// per-detail collaborators.
        /// </summary>
        protected IWmsWorkContext unity;
        /// <summary>
        /// Tasks and task lines are inserted into this unit of work; no call in this class saves
        /// it.
        /// </summary>
        protected UnitOfWorkWrap<scmwmsContext> unitOfWork;

        public GeneratePickTaskProcessorBase(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.unitOfWork = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            // The rule and its details come from this cache rather than from ruleId, which
            // Validate only checks for being non-empty.
            this.cacheTaskRuleData = unity.Resolve<CacheGenerateTaskRuleData>();
        }

        /// <summary>
        /// Set by Init; Validate throws when it is empty, so Init must be called before Exceute.
        /// </summary>
        private string ruleId;
        /// <summary>
        /// Orders whose lines the rule repository queries; null or empty fails Validate.
        /// </summary>
        private List<string> orderIds;
        /// <summary>
        /// Optional; when null, every line kept by the detail process is used.
        /// </summary>
        private System.Func<WavePickTaskReturn, bool> detailFilter;//数据过滤
        private IBusinessFunctionDataCollectFactory dataCollectFactory;
        protected CacheGenerateTaskRuleData cacheTaskRuleData;
        /// <summary>
        /// Optional; runs over each detail's non-empty line set before the lines are grouped.
        /// </summary>
        private IDataProcessor<WavePickTaskReturn> detailDataSetProcess;

        public void SetDataCollectFactory(IBusinessFunctionDataCollectFactory dataCollectFactory)
        {
            this.dataCollectFactory = dataCollectFactory;
        }

        public void Init(string ruleId, List<string> orderIds)
        {
            this.ruleId = ruleId;
            this.orderIds = orderIds;
        }

        /// <summary>
        /// 数据过滤条件
        /// </summary>
        public void SetDetailFilter(System.Func<WavePickTaskReturn, bool> detailFilter)
        {
            this.detailFilter = detailFilter;
        }

        /// <summary>
        /// 任务明细 数据集处理器
        /// </summary>
        public void SetDetailDataSetProcess(IDataProcessor<WavePickTaskReturn> detailDataSetProcess)
        {
            this.detailDataSetProcess = detailDataSetProcess;
        }

        /// <summary>
        /// (满足规则)使用的任务生成规则明细
        /// </summary>
        public List<generate_task_rule_detail> DataUsingDetails { get; private set; }

        /// <summary>
        /// Generates the pick tasks of the orders by the task rule. Per active rule detail, in
        /// EXECUTE_SEQ_NO order: the rule's query (repository of its bill type and mode) gives the
        /// lines, kept when they have no task yet and pass the detail filter; the data-set process
        /// runs over them; they are grouped by the detail's TASK_DIMENSION fields, relay-merged,
        /// split by the detail's container rule (else one task per group), saved as tasks and
        /// marked as tasked.
        /// </summary>
        public List<wave_pick_task> Exceute()
        {
            // Throws a BusinessException before any query when the rule id, orders, rule or rule
            // details are missing.
            Validate();
            var rule = cacheTaskRuleData.GetTaskRule();
            // The detail process chosen for the rule decides which lines count as already tasked
            // and how they are marked afterwards.
            var detailProcess = new DetailProcessFactory(unity).Create(rule);
            var crud = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
            var tasks = new List<wave_pick_task>();
            DataUsingDetails = new List<generate_task_rule_detail>();
            // Any IS_ACTIVE other than "N", including null, counts as active; e.g. details with
            // EXECUTE_SEQ_NO 2 and 1 plus an inactive 3 run as 1 then 2.
            foreach (var ruleDetail in cacheTaskRuleData.GetTaskRuleDetails().Where(n => n.IS_ACTIVE != "N").OrderBy(n => n.EXECUTE_SEQ_NO))
            {
                // A fresh repository is built per detail, since Init binds it to this detail and
                // the order ids.
                var repository = new Repository.WavePickTaskRepository.WavePickTaskRepositoryFactory(unity).Create(rule);
                repository.Init(ruleDetail, orderIds);
                // The SQL result passes the detail process filter first, then the caller's filter.
                var details = detailProcess.FilterDetails(crud.SqlQuery<WavePickTaskReturn>(repository.GetSql(), null));
                if (detailFilter != null)
                {
                    details = details.Where(detailFilter).ToList();
                }
                // A detail that has no lines is skipped and is not recorded in DataUsingDetails.
                if (details.Count == 0)
                {
                    continue;
                }
                detailDataSetProcess?.Exceute(details);
                DataUsingDetails.Add(ruleDetail);
                // TASK_DIMENSION lists field names; e.g. "OWNER_ID,AREA_ID" gives two names, and
                // lines with equal values on both share a group key. Empty entries from doubled or
                // trailing commas are dropped.
                var dimensions = (ruleDetail.TASK_DIMENSION ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries);
                var groups = details.GroupBy(n => CommonMethod.GenerateUniqueKey(n, dimensions)).ToList();
                var merge = new MergeGroupDataProcess(unity);
                merge.Init(ruleDetail);
                // Groups are merged by this detail's settings before splitting, so the number of
                // tasks follows the merged groups.
                groups = merge.Merge(groups);
                // The strategy is chosen per detail because each detail may or may not name its
                // own container rule.
                TaskSplitStrategyBase splitStrategy = string.IsNullOrEmpty(ruleDetail.TASK_CONTAINER_RULE_ID)
                    ? new TaskSplitStrategyByNone(unity)
                    : new TaskSplitStrategyByContainerRule(unity);
                splitStrategy.SetRule(ruleDetail);
                foreach (var group in groups)
                {
                    // Each element returned by the split becomes one task.
                    tasks.AddRange(CreatePickTask(splitStrategy.Split(group.ToList()), ruleDetail));
                }
                // Marks every line that passed the filters for this detail, after all of its tasks
                // have been inserted.
                detailProcess.SetCreateTasked(details);
            }
            // Runs after the loop, so it can throw after tasks have already been inserted into the
            // unit of work.
            CheckDataUsingDetailsExist();
            return tasks;
        }

        #region 私有方法

        /// <summary>
        /// The next wave pick task number of the warehouse.
        /// </summary>
        protected string GenerateTaskId()
        {
            // Each call draws a new number from the warehouse's wave pick task sequence, so one
            // call is made per task.
            return unity.Resolve<NextNumGenService>().GenNextNumStr(NextNumGenService.WAVE_PICK_TASK, CommonMethod.GetWh(unity));
        }

        /// <summary>
        /// 生成拣货任务
        /// </summary>
        private List<wave_pick_task> CreatePickTask(List<WavePickTaskInfo> details, generate_task_rule_detail taskRuleDetail)
        {
            var taskList = new List<wave_pick_task>();
            foreach (var item in details)
            {
                //生成主表信息
                wave_pick_task task = new wave_pick_task();
                task.TASK_ID = GenerateTaskId();
                task.TASK_STATUS = Convert.ToString(taskRuleDetail.TASK_STATUS);//第一次生成任务时录入,下次生产任务时，修改状态不能用新规则
                task.PICK_TASK_TYPE = taskRuleDetail.PICK_TASK_TYPE;
                // Counts the lines of this split part; e.g. three lines give TASK_LINE_COUNT 3.
                task.TASK_LINE_COUNT = item.details.Count();
                task.GENERATE_TASK_RULE_ID = taskRuleDetail.GENERATE_TASK_RULE_ID;
                task.GENERATE_TASK_RULE_LINE_ID = taskRuleDetail.LINE_ID;//生成任务的任务生成规则明细ID
                // Distinct areas joined by commas; lines in areas A1, A2 and A1 give "A1,A2".
                task.PICK_AREA = string.Join(",", item.details.Select(x => x.AREA_ID).Distinct());
                // The owner is taken from the first line only.
                task.OWNER_ID = item.details.First()?.OWNER_ID;
                task.BILL_TYPE = cacheTaskRuleData.GetTaskRule().BILL_TYPE;

                task.CONTAINER_TYPE = item.ContainerType;
                task.CONTAINER_VOLUME = item.ContainerVolumn;
                // Sums PICKED_QTY over the lines of this part.
                task.TOTAL_CASE_QTY = item.details.Sum(n => n.PICKED_QTY);

                // The task belongs to the wave of its orders, by which a wave's tasks are found.
                task.WAVE_ID = GetWaveId(item.details);
                // The subclass hook runs after every rule-based field is set and before
                // AutoFillModelData.
                FillTaskData(task);
                CommonMethod.AutoFillModelData(task, unity);
                //生成任务明细信息
                var taskDetails = new List<wave_pick_task_detail>();
                foreach (var detail in item.details)
                {
                    // After mapping, these fields are overridden: a new GUID, the parent TASK_ID,
                    // status New, and the area and location taken from the line's AREA_ID and LOC.
                    var taskDetail = WmsAutoMapper.Mapper.Map<WavePickTaskReturn, wave_pick_task_detail>(detail);
                    taskDetail.GUID = CommonMethod.GenerateGUID();
                    taskDetail.TASK_ID = task.TASK_ID;
                    taskDetail.PICK_STATUS = (short)OrderStatus.New;
                    taskDetail.PICK_AREA = detail.AREA_ID;
                    taskDetail.PICK_LOC = detail.LOC;

                    CommonMethod.AutoFillModelData(taskDetail, unity);
                    taskDetails.Add(taskDetail);
                }

                // The header is inserted before its lines, which carry its TASK_ID.
                unitOfWork.Insert(task);
                unitOfWork.Insert(taskDetails);

                taskList.Add(task);
            }

            return taskList;
        }

        /// <summary>
        /// The wave of the lines' orders (SHIPPING_ORDER.WAVE_ID) when they share one, else null.
        /// </summary>
        private string GetWaveId(IEnumerable<WavePickTaskReturn> details)
        {
            var shippingOrderIds = details.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            var waveIds = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>()
                .GetQueryableByQuery<shipping_order>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID))
                .Select(n => n.WAVE_ID).Distinct().ToList();
            // For example, orders O1 and O2 both in wave W1 give W1, while waves W1 and W2, or no
            // orders found, give null. If every order has a null WAVE_ID, the single value is null
            // as well.
            return waveIds.Count == 1 ? waveIds[0] : null;
        }

        /// <summary>
        /// 任务表 数据填充
        /// </summary>
        /// <param name="task"></param>
        protected virtual void FillTaskData(wave_pick_task task)
        {

        }

        #endregion

        #region 验证

        /// <summary>
        /// The input checks run before the cache lookups; an override replaces all four checks
        /// unless it calls base.
        /// </summary>
        protected virtual void Validate()
        {
            CheckRuleIdExist();
            CheckOrderIdExist();
            CheckRuleExist();
            CheckRuleDetailExist();
        }

        /// <summary>
        /// 验证 生成任务id存在
        /// </summary>
        private void CheckRuleIdExist()
        {
            // Only emptiness is checked here; the rule itself is looked up through the cache.
            if (string.IsNullOrEmpty(ruleId))
            {
                throw new BusinessException(string.Format(C.R("{0}不能为空"), C.R("GENERATE_TASK_RULE_ID")));
            }
        }

        /// <summary>
        /// 验证 订单id存在
        /// </summary>
        private void CheckOrderIdExist()
        {
            // Null and empty lists both fail.
            if (orderIds == null || !orderIds.Any())
            {
                throw new BusinessException(C.R("单据Id不能为空"));
            }
        }

        /// <summary>
        /// 验证 生成任务规则存在
        /// </summary>
        private void CheckRuleExist()
        {
            if (cacheTaskRuleData.GetTaskRule() == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("GENERATE_TASK_RULE_ID"), cacheTaskRuleData.TaskRuleId));
            }
        }
        /// <summary>
        /// 验证 生成任务规则――明细存在
        /// </summary>
        private void CheckRuleDetailExist()
        {
            if (!cacheTaskRuleData.GetTaskRuleDetails().Any())
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]明细不存在或已删除"), C.R("GENERATE_TASK_RULE_ID"), cacheTaskRuleData.TaskRuleId));
            }
        }

        /// <summary>
        /// Fails when every active detail was skipped for having no lines.
        /// </summary>
        private void CheckDataUsingDetailsExist()
        {
            if (!DataUsingDetails.Any())
            {
                throw new BusinessException(C.R("没有满足任务生成的数据"));
            }
        }
        #endregion
    }
}
