/*
 * Allocates inventory to the shipping lines of one wave and then hands off to replenishment and
 * the base processing. Exceute first loads the wave, its template, its single owner and the active
 * allocation rule details, then groups and sorts the detail lines (CalcuateOrderAndGroup).
 * DoExecute then looks up stock per group, rule and SKU batch, allocates it rule by rule, and
 * sends leftover SKUs to the exceed-allocation object. After that, the optional pre-processor may
 * stop the run; otherwise replenishment is created, Process runs and the event message is saved.
 * Subclasses supply the result list, the detail rows, the distribute-info generator and the event
 * code, and the setters configure the rest before Exceute is called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Outbound.Inv;
using SCM.WMS7.DTO.Log;
using SCM.WMS7.Service.Setting.AllocateRule;
using SCM.WMS7.Service.Setting.SkuInfo;
using SCM.WMS7.Service.Setting.Template;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.Utility.Method;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Expressions;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebApp.Models;
using SCM.WMS7.Service.Common.Helpers.AllocationInv;
using SCM.WMS7.Service.Common.Processor.AdditionalProcess;
using SCM.WMS7.Service.Outbound.Wave;
using SCM.WMS7.Service.Common.Processor.WaveProcessor.ExceedAllocate;
using SCM.WMS7.Service.Common.BusinessFunctionData.Collect;
using SCM.WMS7.Service.Common.BusinessFunctionData.Collect.DTO;
using SCM.WMS7.Service.Inv.AllocationInvProvide;

namespace SCM.WMS7.Service.Common.Processor.WaveProcessor
{
    /// <summary>
    /// 波次定向关联抽象处理器
    /// </summary>
    public abstract partial class WaveDistributeAbstratorProcessor : WaveFlowAbstratorProcessor
    {
        /// <summary>
        /// Only the generate-process factory and the snapshot service are resolved here. The
        /// data-collect factory, filter, pre-processor and data processor come through the setters,
        /// and the exceed-allocation object is built anew inside DoExecute.
        /// </summary>
        public WaveDistributeAbstratorProcessor(IWmsWorkContext unity) : base(unity)
        {
            this.generateProcessFactory = unity.Resolve<IWaveGenerateProcessDataFactory>();
            this.dataSnapshotService = unity.Resolve<DataSnapshotService>();
        }

        #region 变量

        /// <summary>
        /// Builds the per-line distribute infos through CreateGenerateProcess, which the subclass
        /// implements.
        /// </summary>
        protected IWaveGenerateProcessDataFactory generateProcessFactory;
        /// <summary>
        /// Backing field for BatchProcessSkuIdCount; 0 means the setting has not been read yet, and
        /// Reset puts it back to 0.
        /// </summary>
        private int batchProcessSkuIdCount;
        /// <summary>
        /// Set by CalcuateOrderAndGroup from the one owner shared by all detail lines; its OWNER_ID
        /// and SKU_OWNER_ID are then used for rule lookups, inventory queries and SetSku calls.
        /// </summary>
        protected owner owner;
        /// <summary>
        /// Optional hook; when null, both the detail pass and the exceed-inventory pass are
        /// skipped.
        /// </summary>
        protected IWaveDataProcessor waveDataProcessor;
        /// <summary>
        /// Created in DoExecute with the same AllocateInvProcessor used for normal allocation, then
        /// reused by Exceute to create replenishment.
        /// </summary>
        protected IWaveExceedAllocateProcess overAllocateProcess;
        protected Dictionary<vinventory, List<replenishment>> replenishments;
        /// <summary>
        /// Optional; when set, its filter is given to the related data before the detail lines are
        /// read.
        /// </summary>
        private IFilter orderDetailFilter;
        /// <summary>
        /// Optional; when null, PreProcess always returns false and the run is never stopped early.
        /// </summary>
        private IWaveAllocatePreProcessor orderPreProcess;
        /// <summary>
        /// Distinct SHIPPING_ORDER_ID values of the wave's detail lines, filled by
        /// CalcuateOrderAndGroup and used for the customer check.
        /// </summary>
        private List<string> shippingOrderIds;
        /// <summary>
        /// Created at the start of Exceute. DoExecute fills it with the rule-matched inventory, and
        /// PreProcess may mark it skipped instead.
        /// </summary>
        protected IBusinessFunctionStepDataCollect searchInvCollect;

        /// <summary>
        /// Holds AVAILABLE_QTY values of inventory rows so that each group's allocation can be
        /// undone by Recovery before the next group is handled.
        /// </summary>
        private DataSnapshotService dataSnapshotService;

        /// <summary>
        /// Must be set through SetDataCollectFactory before Exceute, which creates its step
        /// collectors without a null check.
        /// </summary>
        private IBusinessFunctionDataCollectFactory dataCollectFactory;

        protected IBusinessFunctionDataCollectFactory DataCollectFactory => dataCollectFactory;

        #endregion

        #region 属性

        /// <summary>
        /// Event code that SaveMessage translates and logs for the wave.
        /// </summary>
        protected abstract string EventCode { get; }

        #endregion

        #region 设置

        /// <summary>
        /// Copied onto the exceed-allocation object as IsAllowPartReplenishment just before
        /// replenishment is created.
        /// </summary>
        public bool IsAllowPartExecute { get; set; }

        /// <summary>
        /// Supplies the factory for every step collector: search inventory, allocate, search exceed
        /// inventory, exceed allocate and create replenishment.
        /// </summary>
        public void SetDataCollectFactory(IBusinessFunctionDataCollectFactory dataCollectFactory)
        {
            this.dataCollectFactory = dataCollectFactory;
        }

        /// <summary>
        /// The filter is stored here and applied by SetRelatedDataFilter, before GetVDetails is
        /// called, at the next Exceute.
        /// </summary>
        public void SetOrderDetailFilter(IFilter filter)
        {
            this.orderDetailFilter = filter;
        }

        public void SetOrderPreProces(IWaveAllocatePreProcessor orderPreProcess)
        {
            this.orderPreProcess = orderPreProcess;
        }

        public void SetDataProcessor(IWaveDataProcessor waveDataProcessor)
        {
            this.waveDataProcessor = waveDataProcessor;
        }

        #endregion

        #region 逻辑

        /// <summary>
        /// Clears the cached batch size so each run reads the setting again.
        /// </summary>
        protected override void Reset()
        {
            this.batchProcessSkuIdCount = default(int);
        }

        protected virtual IWaveDataProcessor WaveDataProcessor
        {
            get
            {
                return this.waveDataProcessor;
            }
        }

        /// <summary>
        /// Reads the batch size once per run and caches it. A setting value of 0 is
        /// indistinguishable from "not loaded", so it is looked up again on every access.
        /// </summary>
        protected int BatchProcessSkuIdCount
        {
            get
            {
                if (this.batchProcessSkuIdCount == default(int))
                {
                    // Reads the value by BatchProcessSkuIdCountSettingCode, passing 500 as the
                    // last argument.
                    this.batchProcessSkuIdCount = CommonMethod.GetSubModuleThreadsCount(unity, this.BatchProcessSkuIdCountSettingCode, 500);
                }
                return this.batchProcessSkuIdCount;
            }
        }

        /// <summary>
        /// Setting code for the SKU batch size; subclasses can point to a different setting.
        /// </summary>
        protected virtual string BatchProcessSkuIdCountSettingCode
        {
            get
            {
                return "ProcessSkuCount";
            }
        }

        /// <summary>
        /// Passed as RecordAllocatedInv in the AllocateInvProcessor options; false unless a
        /// subclass overrides it.
        /// </summary>
        protected virtual bool IsRecordAllocatedInvInAllocateInvProcessor
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Passed to the processor's SetRecordInvFields and to the exceed-allocation Init; null
        /// unless a subclass overrides it.
        /// </summary>
        protected virtual string[] UniqueKeyFields
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Extra lot fields used both when fetching rule details for a group lot and when setting
        /// the exceed-inventory query condition.
        /// </summary>
        protected virtual string[] TrackingLotFields
        {
            get
            {
                return null;
            }
        }

        protected List<string> ShippingOrderIds
        {
            get
            {
                return this.shippingOrderIds;
            }
        }

        /// <summary>
        /// When true, CheckHasAllocateRuleId accepts a template without ALLOCATED_RULE_ID.
        /// </summary>
        protected virtual bool IsIgnoreSetAllocatedRule
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Passed to the rule inventory provider's Register along with the rule id; Invalid unless
        /// overridden.
        /// </summary>
        protected virtual ExcuteMode ExcuteMode
        {
            get
            {
                return ExcuteMode.Invalid;
            }
        }

        /// <summary>
        /// The order matters: the search collector must exist before DoExecute writes into it,
        /// DoExecute creates overAllocateProcess before replenishment uses it, and the
        /// pre-processor is consulted only after allocation has already run.
        /// </summary>
        public override void Exceute(string waveId)
        {
            this.Reset();

            this.searchInvCollect = this.DataCollectFactory.Create(FunctionName.ShippingWave, WaveAllocateStep.SearchInv.Code());
            ProcessResult processResult1 = this.CalcuateOrderAndGroup(waveId);
            ProcessResult processResult2 = this.DoExecute(processResult1.Groups);

            // A true result ends the run here, so the allocation check, replenishment, Process and
            // SaveMessage are all skipped.
            if (this.PreProcess(processResult1.Details, this.searchInvCollect))
            {
                return;
            }

            // Throws when neither the normal nor the exceed allocation produced any result rows.
            this.CheckAlllocateData(processResult2.IsAllocateData);

            IBusinessFunctionStepDataCollect replenishmentCollect = this.DataCollectFactory.Create(FunctionName.ShippingWave, WaveAllocateStep.CreateReplenishment.Code());
            // overAllocateProcess is normally set by DoExecute; the null checks matter only if an
            // override of DoExecute does not create it.
            if (this.overAllocateProcess != null)
            {
                this.overAllocateProcess.IsAllowPartReplenishment = this.IsAllowPartExecute;
            }
            this.overAllocateProcess?.SetDataCollect(replenishmentCollect);
            // The status is Open when the template gives exceed-allocation replenishment priority,
            // otherwise None.
            this.overAllocateProcess?.CreateReplenishment(this.GetExcessStockupStatus());

            this.Process();

            this.SaveMessage(waveId);
        }

        /// <summary>
        /// 订单明细分组
        /// </summary>
        protected virtual SCM.WMS7.Service.Outbound.Order.IOrderDetailGroup GetDetailGroup()
        {
            // Resolves the grouping service that splits detail lines by lot and forced-matching
            // fields.
            return this.unity.Resolve<SCM.WMS7.Service.Outbound.Order.IOrderDetailGroup>();
        }

        /// <summary>
        /// 超额分配处理（备货处理器用备货的超额分配）
        /// </summary>
        protected virtual IWaveExceedAllocateProcess GetOverAllocateProcess()
        {
            // Default exceed-allocation handler built from the current owner info, template data
            // and wave data; subclasses can return another one.
            return new WaveAllocateExceedAllocateProcess(this.unity, this.ownerInfo, this.waveTemplateData, this.relatedData);
        }

        /// <summary>
        /// 分配规则库存提供
        /// </summary>
        protected virtual IAllocationRuleInvProvide GetAllocationRuleInvProvide()
        {
            return this.unity.Resolve<IAllocationRuleInvProvide>();
        }

        /// <summary>
        /// 分配库存提供
        /// </summary>
        protected virtual IAllocationInvProvide GetAllocationInvProvide()
        {
            return this.unity.Resolve<IAllocationInvProvide>();
        }

        /// <summary>
        /// 保存波次的事件消息（事件编码为 EventCode）
        /// </summary>
        protected virtual void SaveMessage(string waveId)
        {
            // Logs the event for the wave's order record under the translated EventCode.
            this.unity.Resolve<SCM.WMS7.Service.Tools.MessageTool>().SaveUdfPostEventLog(C.R(this.EventCode), this.relatedData.GetOrder(), waveId);
        }

        /// <summary>
        /// Loads and validates everything allocation needs, then groups and sorts the lines. Each
        /// check throws a BusinessException, so a failure here stops Exceute before any inventory
        /// is queried.
        /// </summary>
        protected ProcessResult CalcuateOrderAndGroup(string waveId)
        {
            this.relatedData.Register(waveId);
            // The filter is set after the wave is registered but before GetVDetails is called
            // below.
            this.SetRelatedDataFilter(this.relatedData);
            this.CheckExist();

            //获取波次模板数据
            this.waveTemplateData.Register(this.relatedData.GetOrder().WAVE_TEMPLATE_ID);
            this.CheckTemplateExist();
            this.CheckHasAllocateRuleId();

            //获取波次详情
            List<v_shipping_detail_list> details = this.relatedData.GetVDetails();
            this.CheckHasVDetails(details);
            this.shippingOrderIds = details.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            //校验和查询货主
            List<string> ownerIds = details.Select(n => n.OWNER_ID).Distinct().ToList();
            // A wave may hold only one owner. The details list is known to be non-empty, so First
            // below always has a value.
            this.CheckOwnerUnique(ownerIds);
            this.owner = this.ownerInfo.GetOwner(ownerIds.First(), false);
            this.CheckOwnerExist();

            // Hook for subclasses, called after the owner is known and before rules are read.
            this.InitRuleInfo(owner, this.waveTemplateData.GetWaveTemplate());


            string ruleId = this.waveTemplateData.GetWaveTemplate().ALLOCATED_RULE_ID;
            //查询分配规则
            List<allocate_rule_detail> rules = this.airi.GetAllocateRuleDetails(ruleId)
                .Where(n => n.IS_ACTIVE == UFIDAActive.Y).ToList();
            // All active rule details must carry the same forced-matching field set, so the
            // grouping below can use only the first detail's list. For example, "A,B" and "B,A"
            // match because both are sorted first.
            this.CheckAllocateRuleForcedMatchingConsistence(ruleId, rules);


            //分组
            List<GroupLotVOrderDetailList> groups = this.GetDetailGroup().Group(details, rules.Count > 0 && !string.IsNullOrEmpty(rules[0].FORCED_MATCHING) ? rules[0].FORCED_MATCHING.Split(',').ToList() : new List<string>());

            //排序
            this.SortOrder(groups);

            //额外处理
            if (this.WaveDataProcessor != null)
            {
                // Gives the data processor the full detail list after grouping and sorting.
                this.WaveDataProcessor.Exceute(details);
            }

            // Only does anything at customer allocation level.
            this.CheckCustomers(this.ShippingOrderIds);
            this.ValidateOther(details);

            return new ProcessResult { Details = details, Groups = groups };
        }

        /// <summary>
        /// Maps the template's exceed-allocation replenishment priority flag to the status passed
        /// to CreateReplenishment.
        /// </summary>
        protected string GetExcessStockupStatus()
        {
            if (!this.waveTemplateData.GetWaveTemplate().IsExceedAllocateRepPriority())
            {
                return ReplenishmentExcessStockupStatus.None;
            }

            return ReplenishmentExcessStockupStatus.Open;
        }

        /// <summary>
        /// Empty hook for extra checks on the detail lines, run last in CalcuateOrderAndGroup.
        /// </summary>
        protected virtual void ValidateOther(List<v_shipping_detail_list> details)
        {

        }

        /// <summary>
        /// IsHasInv and IsAllocateData are set by DoExecute; Details and Groups are set by
        /// CalcuateOrderAndGroup.
        /// </summary>
        protected class ProcessResult
        {
            public bool IsHasInv { get; set; }
            public bool IsAllocateData { get; set; }
            public List<v_shipping_detail_list> Details { get; set; }
            public List<GroupLotVOrderDetailList> Groups { get; set; }
        }

        #region 流程
        /// <summary>
        /// Works in three passes over the groups: fetch rule inventory per SKU batch, allocate by
        /// rule while tracking which SKUs stay short, and exceed-allocate those short SKUs when
        /// allowed. It throws when no inventory was found at all.
        /// </summary>
        protected virtual ProcessResult DoExecute(List<GroupLotVOrderDetailList> groups)
        {
            string ruleId = this.waveTemplateData.GetWaveTemplate().ALLOCATED_RULE_ID;
            //生成批量写入数据
            IWaveGenerateProcessData generateProcess = this.CreateGenerateProcess(this.generateProcessFactory);

            AllocateInvProcessor processor = unity.Resolve<AllocateInvProcessor>();
            // The same processor and options are shared by every group and rule in this run.
            processor.SetOptions(new AllocateInvOptions
            {
                RecordAllocatedInv = this.IsRecordAllocatedInvInAllocateInvProcessor,
                IsKeepInvAvailableQty = true,
                RotationRuleId = this.waveTemplateData.GetWaveTemplate()?.ROTATION_RULE
            });
            processor.SetRecordInvFields(this.UniqueKeyFields);
            // Built per run so it always holds the current template and wave data, and it shares
            // the processor configured above.
            this.overAllocateProcess = this.GetOverAllocateProcess();
            this.overAllocateProcess.SetInvProcess(processor);

            IAllocationRuleInvProvide provide = this.GetAllocationRuleInvProvide();
            // The provider is registered once per run; quantities and rule details are then set
            // per group and per batch.
            provide.Register(ruleId, this.ExcuteMode);

            IAllocationInvProvide allocationInvProvide = this.GetAllocationInvProvide();

            ProcessResult result = new ProcessResult();
            Dictionary<GroupLotVOrderDetailList, List<WaveOrderDistributeInfo>> distributeGroups = new Dictionary<GroupLotVOrderDetailList, List<WaveOrderDistributeInfo>>();
            Dictionary<GroupLotVOrderDetailList, Dictionary<allocate_rule_detail, List<Tuple<string, List<vinventory>>>>> invGroups = new Dictionary<GroupLotVOrderDetailList, Dictionary<allocate_rule_detail, List<Tuple<string, List<vinventory>>>>>();
            // Ends up holding the rule details returned for the last batch of the last group.
            // Those are what the search collector, the exceed search and exceed allocation use
            // later; it stays null when there are no groups.
            List<allocate_rule_detail> rules = null;
            foreach (GroupLotVOrderDetailList group in groups)
            {
                List<WaveOrderDistributeInfo> distributeInfos = generateProcess.Generate(group.Items);

                //查 库存
                provide.SetAllocateQtyDatas(distributeInfos.GroupBy(n => n.SKU_ID).Select(n=>new AllocationRuleInvProvideQtyData { SkuId=n.Key,Qty=n.Sum(m=>m.ORDER_QTY-m.DISTRIBUTED_QTY) }).ToList());

                // Both dictionaries are keyed by the group object itself, so the second pass must
                // iterate the same group instances.
                distributeGroups.Add(group, distributeInfos);
                invGroups.Add(group, new Dictionary<allocate_rule_detail, List<Tuple<string, List<vinventory>>>>());
                // Splits the group's SKUs into batches of BatchProcessSkuIdCount; with 1200 SKUs
                // and 500 per batch, the query runs for 500, 500 and 200 SKUs.
                BatchProcess<IGrouping<string, WaveOrderDistributeInfo>> invProcess = new BatchProcess<IGrouping<string, WaveOrderDistributeInfo>>(distributeInfos.GroupBy(n => n.SKU_ID).ToList(), this.BatchProcessSkuIdCount);
                while (!invProcess.IsProcessEnd)
                {
                    List<string> skuIds = invProcess.GetProcessData().ToDictionary(n => n.Key, n => n.ToList()).Keys.ToList();

                    // Rule details are fetched again for each batch for the group's lot, and an
                    // empty result throws.
                    rules = provide.GetRuleDetails(this.owner.OWNER_ID, group.Lot, this.TrackingLotFields, this.waveTemplateData.GetWaveTemplate()?.ROTATION_RULE);
                    this.CheckHasAllocateRuleDetails(ruleId, rules);

                    foreach (allocate_rule_detail rule in rules)
                    {
                        // The same SKU can be returned under several rules, so one inventory row
                        // may appear more than once in the group's lists.
                        var infoGroups = provide.GetInvs(rule, skuIds).GroupBy(n => n.SKU_ID);
                        // If a group spans several batches, the list for a rule is created once
                        // and later batches add to it.
                        if (!invGroups[group].ContainsKey(rule))
                        {
                            invGroups[group].Add(rule, new List<Tuple<string, List<vinventory>>>());
                        }
                        foreach (var item in infoGroups)
                        {
                            invGroups[group][rule].Add(new Tuple<string, List<vinventory>>(item.Key, item.ToList()));
                        }
                    }

                }
            }
            // Falls back to an empty list when no group produced rule details.
            SearchInvInputDTO searchInvInput = new SearchInvInputDTO { RuleId = ruleId,RuleDetials=rules??new List<allocate_rule_detail>() };
            // Each group's rows are made distinct within the group before the groups are
            // flattened, so a row repeated across rules is reported once per group.
            this.searchInvCollect.Collect(searchInvInput, invGroups.SelectMany(n => n.Value.SelectMany(b => b.Value.SelectMany(a => a.Item2)).Distinct()).ToList());

            //key为分组，Value为分组对应的未分配sku,用于后面超分
            Dictionary<GroupLotVOrderDetailList, List<string>> needStockUpSkuIdsDic = new Dictionary<GroupLotVOrderDetailList, List<string>>();
            IBusinessFunctionStepDataCollect allocateCollect = this.DataCollectFactory.Create(FunctionName.ShippingWave, WaveAllocateStep.Allocate.Code());
            // The subclass supplies the list that GenerateDetails fills with normal allocation
            // results.
            IList allocateResult = this.InitGenerateDetailData();
            #region 第一次分配普通规则
            foreach (GroupLotVOrderDetailList group in groups)
            {
                // Collects the SKUs of this group that are still not fully distributed after all
                // rules; these feed exceed allocation.
                needStockUpSkuIdsDic.Add(group, new List<string>());
                List<WaveOrderDistributeInfo> distributeInfos = distributeGroups[group];
                Dictionary<allocate_rule_detail, List<Tuple<string, List<vinventory>>>> invs = invGroups[group];

                // The quantities are taken before this group's allocation lowers them and are
                // restored by Recovery at the end of the group, so each group starts from the same
                // available quantities.
                this.dataSnapshotService.Reset();
                this.dataSnapshotService.Snapshot(invs.SelectMany(n => n.Value.SelectMany(m => m.Item2)).Distinct().ToList(), nameof(vinventory.AVAILABLE_QTY));
                BatchProcess<IGrouping<string, WaveOrderDistributeInfo>> allocateProcess = new BatchProcess<IGrouping<string, WaveOrderDistributeInfo>>(distributeInfos.GroupBy(n => n.SKU_ID).ToList(), this.BatchProcessSkuIdCount);
                while (!allocateProcess.IsProcessEnd)
                {
                    // Each batch gets its own lists of lines per SKU, separate from
                    // distributeGroups, so removing completed lines below does not change
                    // distributeGroups.
                    Dictionary<string, List<WaveOrderDistributeInfo>> tempDistributeInfos = allocateProcess.GetProcessData().ToDictionary(n => n.Key, n => n.ToList());
                    // Starts with every SKU of the batch and shrinks as SKUs are fully served;
                    // what remains after the rule loop is short.
                    List<string> sourceNotDistributedSkuIds = tempDistributeInfos.Keys.ToList();

                    foreach (allocate_rule_detail rule in invs.Keys)
                    {
                        foreach (Tuple<string, List<vinventory>> item in invs[rule])
                        {
                            string skuId = item.Item1;
                            List<vinventory> skuInvs = item.Item2;
                            // The processor is pointed at the inventory's SKU before the batch
                            // check, so the SetSku call happens even for SKUs outside this batch.
                            processor.SetSku(owner.SKU_OWNER_ID, skuId);

                            // Inventory is keyed by sku across all batches, but
                            // tempDistributeInfos holds only the current batch. A sku found in
                            // another batch is skipped here.
                            List<WaveOrderDistributeInfo> infos;
                            if (!tempDistributeInfos.TryGetValue(skuId, out infos))
                            {
                                continue;
                            }
                            // Sets WAIT_DISTRIBUTE_QTY on every remaining line of the SKU, either
                            // from order quantities or from the distribute rule over these rows.
                            this.CalcDistributeQty(skuId, infos, skuInvs, rule);
                            foreach (WaveOrderDistributeInfo data in infos)
                            {
                                if (data.WAIT_DISTRIBUTE_QTY == decimal.Zero)
                                {
                                    continue;
                                }

                                // Lines without SHIPPING_ORDER_ID take the order of their first
                                // assign-info entry.
                                this.orderRelatedData.Register(data.SHIPPING_ORDER_ID ?? data.ORDER_ASSIGN_INFO_LIST.First().SHIPPING_ORDER_ID);
                                if (data.LINE_ID.HasValue)
                                {
                                    // The order and line context is set only for lines that carry
                                    // a LINE_ID.
                                    processor.SetShippingOrder(this.orderRelatedData.GetVOrder(), this.orderRelatedData.GetVDetail(data.LINE_ID.Value));
                                }

                                List<AllocateInvData> allocationData = processor.AllocateInv(rule, skuInvs, data.WAIT_DISTRIBUTE_QTY, true);

                                // Moves what was actually allocated into DISTRIBUTED_QTY and
                                // clears the wait quantity; see RecalcProcessDataAndRemoveSkuId.
                                this.RecalcProcessDataAndRemoveSkuId(data, processor.SurplusQty);
                                this.GenerateDetails(data, allocationData, allocateResult, false);
                                // Lowers AVAILABLE_QTY on the shared rows so later lines and later
                                // rules in this group see only what is left.
                                this.ReduceInvAvailableQty(allocationData);
                            }
                            // Fully distributed lines are dropped, so the next rule for this SKU
                            // works only on the lines that are still short.
                            infos.RemoveAll(n => n.IsDistributedCompleted());
                            if (infos.Count == 0)
                            {
                                sourceNotDistributedSkuIds.Remove(skuId);
                            }
                        }
                        // Once every SKU in the batch is served, the remaining rules are not
                        // tried.
                        if (sourceNotDistributedSkuIds.Count == 0)
                        {
                            break;
                        }
                    }
                    needStockUpSkuIdsDic[group].AddRange(sourceNotDistributedSkuIds);
                }
                this.dataSnapshotService.Recovery();
            }
            // Reports the full distribute infos of all groups with the normal allocation rows.
            AllocateInvInputDTO allocateInput = new AllocateInvInputDTO { Template = this.waveTemplateData.GetWaveTemplate(), DistributeInfos = distributeGroups.SelectMany(n => n.Value).ToList() };
            allocateCollect.Collect(allocateInput, allocateResult);
            #endregion


            #region 超分
            // Keeps, per group, the exceed-allocation inventory found for each short SKU; it stays
            // empty when exceed allocation is not allowed.
            Dictionary<GroupLotVOrderDetailList, List<Tuple<string, List<vinventory>>>> overAllocInvGroups = new Dictionary<GroupLotVOrderDetailList, List<Tuple<string, List<vinventory>>>>();
            IBusinessFunctionStepDataCollect searchExceedInvCollect = this.DataCollectFactory.Create(FunctionName.ShippingWave, WaveAllocateStep.SearchExceedInv.Code());
            // The same collector under a second name; its IsSkipStep tells the exceed step whether
            // the search was skipped at 515.
            IBusinessFunctionStepDataCollect currentSearchExceedInvCollect = searchExceedInvCollect;
            if (this.overAllocateProcess.IsAllowExceedAllocated())
            {
                List<string> searchExceedSkuIds = new List<string>();
                //需要超分的sku 筛选出有定向库存的
                foreach (GroupLotVOrderDetailList group in groups)
                {
                    List<string> skuIds = needStockUpSkuIdsDic[group];
                    if (skuIds.Count > 0)
                    {
                        // Keeps only the short SKUs that have valid SKU replenishment records for
                        // the owner.
                        List<sku_replenishment> reps = this.overAllocateProcess.GetValidSkuReps(this.owner.SKU_OWNER_ID, skuIds);
                        skuIds = reps.Select(n => n.SKU_ID).Distinct().ToList();
                        if (skuIds.Count > 0)
                        {
                            searchExceedSkuIds.AddRange(skuIds);
                            overAllocInvGroups.Add(group, new List<Tuple<string, List<vinventory>>>());
                            BatchProcess<string> process = new BatchProcess<string>(skuIds, this.BatchProcessSkuIdCount);
                            List<allocate_rule_detail> rule = rules;
                            List<string> forcedMatching = null;
                            // Forced matching comes only from the first rule detail, as in
                            // grouping, which the consistency check guarantees is shared by all
                            // details.
                            if (rule.Count > 0 && !string.IsNullOrEmpty(rule.First().FORCED_MATCHING))
                            {
                                forcedMatching = rule.First().FORCED_MATCHING.Split(',').ToList();
                            }
                            while (!process.IsProcessEnd)
                            {
                                var skuids = process.GetProcessData();
                                // The provider is initialised again for every batch, and the
                                // conditions follow: group lot with tracking and forced-matching
                                // fields, location usage StorageLoc or CaseLoc, and the template
                                // rotation rule.
                                allocationInvProvide.Init(this.owner.OWNER_ID);
                                allocationInvProvide.SetCondition(group.Lot, this.TrackingLotFields, forcedMatching);
                                allocationInvProvide.SetCondition(new QueryModel { Items = new List<ConditionItem>() { new ConditionItem { Field = "LOC_USAGE_SC", Method = QueryMethod.In, Value = new string[] { "StorageLoc", "CaseLoc" } } } });

                                allocationInvProvide.SetRotationRuleId(this.waveTemplateData.GetWaveTemplate()?.ROTATION_RULE, null);
                                List<vinventory> invs = allocationInvProvide.GetInvs(skuids);
                                foreach (var item in invs.GroupBy(n => n.SKU_ID))
                                {
                                    overAllocInvGroups[group].Add(new Tuple<string, List<vinventory>>(item.Key, item.ToList()));
                                }
                                if (this.WaveDataProcessor != null)
                                {
                                    // Lets the data processor see the replenishment records and
                                    // inventory found for this batch.
                                    this.WaveDataProcessor.ExceuteOverAllocateInvs(reps, invs);
                                }
                            }
                        }
                    }
                }
                // Reuses the rule id and rule details already reported for the normal inventory
                // search.
                SearchExceedInvInputDTO searchExceedInvInput = new SearchExceedInvInputDTO() { RuleId = searchInvInput.RuleId, RuleDetials = searchInvInput.RuleDetials };
                SearchExceedInvOutputDTO searchExceedInvOutput = new SearchExceedInvOutputDTO { SkuIds = searchExceedSkuIds.Distinct().ToList(), Invs = overAllocInvGroups.SelectMany(n => n.Value.SelectMany(a => a.Item2)).ToList() };
                searchExceedInvCollect.Collect(searchExceedInvInput, searchExceedInvOutput);
            }
            else
            {
                // Records the reason exceed allocation is not allowed; the exceed-allocate step is
                // skipped later as a result.
                searchExceedInvCollect.Skip(this.overAllocateProcess.GetNotAllowExceedAllocatedReason());
            }
            // True when any rule returned rows for any group or any exceed search returned rows.
            // Otherwise the next line throws, so a wave with no stock fails before exceed
            // allocation.
            result.IsHasInv = invGroups.Any(n => n.Value.Any(m => m.Value.Count > 0)) || overAllocInvGroups.Any(n => n.Value.Count > 0);
            this.CheckDistributeInv(result.IsHasInv);
            #endregion


            #region 超分根据超分规则分配库存进行分配
            IList exceedAllocateResult = this.InitGenerateDetailData();
            // The allocateCollect variable is reused for the exceed-allocation step.
            allocateCollect = this.DataCollectFactory.Create(FunctionName.ShippingWave, WaveAllocateStep.ExceedAllocate.Code());
            foreach (var item in overAllocInvGroups)
            {
                // These are the full lists from distributeGroups, still holding the lines
                // completed in the normal pass, so wait quantities are computed again below.
                var distributeInfoDic = distributeGroups[item.Key].GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());
                List<allocate_rule_detail> ruleDetails = rules;
                // A rule with only PACKAGE_LEVEL_SC set, used so DistributeByRule works at that
                // package level for exceed allocation.
                allocate_rule_detail forceAllocateRule = new allocate_rule_detail { PACKAGE_LEVEL_SC = "1" };

                // The quantities are restored by Recovery after this group.
                this.dataSnapshotService.Reset(nameof(vinventory.AVAILABLE_QTY));
                this.dataSnapshotService.Snapshot(item.Value.SelectMany(n => n.Item2).ToList(), nameof(vinventory.AVAILABLE_QTY));
                foreach (var inv in item.Value)
                {
                    string skuId = inv.Item1;
                    List<vinventory> _invs = inv.Item2;
                    
                    // Prepares the exceed-allocation handler for one SKU with its rows, the last
                    // fetched rule details, the group lot and the key fields.
                    this.overAllocateProcess.Init(owner.SKU_OWNER_ID, skuId, ruleDetails, _invs, item.Key.Lot, this.TrackingLotFields, this.UniqueKeyFields, null);

                    if (overAllocateProcess.IsValid)
                    {
                        // The SKU came from this group's short SKUs, so it is always a key here.
                        List<WaveOrderDistributeInfo> distributeInfos = distributeInfoDic[skuId];

                        this.CalcDistributeQty(skuId, distributeInfos, _invs, forceAllocateRule);
                        // The handler allocates all of the SKU's lines at once; each line's rows
                        // are then read back and turned into exceed detail rows.
                        this.overAllocateProcess.Allocate(distributeInfos);

                        foreach (WaveOrderDistributeInfo data in distributeInfos)
                        {
                            List<AllocateInvData> allocationData = this.overAllocateProcess.GetAllocateInvDatas(data);
                            this.GenerateDetails(data, allocationData, exceedAllocateResult, true);
                        }
                    }
                }
                this.dataSnapshotService.Recovery();
            }
            AllocateInvInputDTO exceedAllocateInput = new AllocateInvInputDTO { Template = this.waveTemplateData.GetWaveTemplate(), DistributeInfos = distributeGroups.SelectMany(n => n.Value).ToList() };
            //如果有库存进行分配且上一步的库存进行过分配，则进行分配，否则略过不处理
            if (!currentSearchExceedInvCollect.IsSkipStep)
            {
                allocateCollect.Collect(exceedAllocateInput, exceedAllocateResult);
            }
            else
            {
                allocateCollect.Skip(null);
            }
            // Drives CheckAlllocateData in Exceute: true when either pass produced a result row.
            result.IsAllocateData = allocateResult.Count > 0 || exceedAllocateResult.Count > 0;
            #endregion
            return result;
        }
        /// <summary>
        /// Returns the empty result list that GenerateDetails fills; used once for the normal pass
        /// and once for the exceed pass.
        /// </summary>
        protected abstract IList InitGenerateDetailData();

        /// <summary>
        /// Takes each allocated amount off the row's available quantity, capped so it never goes
        /// below zero: available 3 and allocated 5 reduces by 3 to 0. A row with a null
        /// AVAILABLE_QTY throws at Value.
        /// </summary>
        protected void ReduceInvAvailableQty(List<AllocateInvData> allocationData)
        {
            foreach (AllocateInvData item in allocationData)
            {
                decimal allocatedQty = Math.Min((item.Inv.AVAILABLE_QTY).Value, item.AllocatedQty);
                if (allocatedQty == decimal.Zero)
                {
                    continue;
                }

                item.Inv.AVAILABLE_QTY -= allocatedQty;
            }
        }

        /// <summary>
        /// Builds per-order allocation results from the order ids and detail lines, for the
        /// pre-processor to evaluate.
        /// </summary>
        protected abstract List<OrderAllocateResult> GetOrderAllocateResult(List<string> orderIds, List<v_shipping_detail_list> vdetails);
        /// <summary>
        /// Returns true only when a pre-processor is set and reports the orders as already
        /// allocated; in that case the given collector is marked skipped with its reason.
        /// </summary>
        protected bool PreProcess(List<v_shipping_detail_list> vdetails, IBusinessFunctionStepDataCollect collect)
        {
            if (this.orderPreProcess != null)
            {
                this.orderPreProcess.Exceute(this.GetOrderAllocateResult(this.relatedData.GetOrderIds(), vdetails));
                if (this.orderPreProcess.IsAllocatedOver)
                {
                    collect.Skip(this.orderPreProcess.GetAllocateOverReason());
                }
                return this.orderPreProcess.IsAllocatedOver;
            }
            return false;
        }

        #endregion
        /// <summary>
        /// Empty hook run with the owner and template before rule details are read.
        /// </summary>
        protected virtual void InitRuleInfo(owner owner, wave_template waveTemplate)
        {

        }

        /// <summary>
        /// The subclass picks the generator that turns a group's detail lines into distribute
        /// infos.
        /// </summary>
        protected abstract IWaveGenerateProcessData CreateGenerateProcess(IWaveGenerateProcessDataFactory generateProcessFactory);

        /// <summary>
        /// The subclass turns one line's allocation rows into result entries in the given list;
        /// isExceedAllocate tells the two passes apart.
        /// </summary>
        protected abstract void GenerateDetails(WaveOrderDistributeInfo data, List<AllocateInvData> allocationDatas, IList allocateResult, bool isExceedAllocate = false);

        /// <summary>
        /// Throws when DoExecute found no rule or exceed inventory for any group.
        /// </summary>
        protected void CheckDistributeInv(bool isHasInv)
        {
            if (!isHasInv)
            {
                throw new BusinessException(C.R("没有满足分配规则的可用库存"));
            }
        }

        /// <summary>
        /// Throws when the normal and exceed passes both produced no result rows.
        /// </summary>
        protected void CheckAlllocateData(bool isAllocateData)
        {
            if (!isAllocateData)
            {
                throw new BusinessException(C.R("分配规则设置不合理,导致分配失败"));
            }
        }
        /// <summary>
        /// Virtual so subclasses can set other filters on the wave data before details are loaded.
        /// </summary>
        protected virtual void SetRelatedDataFilter(IWaveRelatedData relatedData)
        {
            if (this.orderDetailFilter != null)
            {
                relatedData.SetVDetailFiter(this.orderDetailFilter.GenerateFilter());
            }
        }
        #endregion

        #region 验证
        /// <summary>
        /// Sorts each group's lines by the order sequence and then by LINE_ID. Orders missing from
        /// the sequence get -1 and come first; for example, order X with no entry sorts before
        /// orders at 1 and 2.
        /// </summary>
        private void SortOrder(List<GroupLotVOrderDetailList> groups)
        {
            Dictionary<string, decimal> orderSequence = this.relatedData.GetOrderSequence();
            foreach (GroupLotVOrderDetailList group in groups)
            {
                group.Items = group.Items.OrderBy(n => orderSequence.ContainsKey(n.SHIPPING_ORDER_ID) ? orderSequence[n.SHIPPING_ORDER_ID] : -1).ThenBy(n => n.LINE_ID).ToList();
            }
        }

        /// <summary>
        /// Adds what was served to DISTRIBUTED_QTY and clears the wait quantity. For order 10,
        /// distributed 2, wait 8 and surplus 3, it leaves distributed 7 and wait 0.
        /// </summary>
        protected void RecalcProcessDataAndRemoveSkuId(WaveOrderDistributeInfo data, decimal surplusQty)
        {
            data.DISTRIBUTED_QTY += data.WAIT_DISTRIBUTE_QTY - surplusQty;
            data.WAIT_DISTRIBUTE_QTY = decimal.Zero;
        }
        #region 计算分配数量

        /// <summary>
        /// Order-level allocation, or a template without a distribute rule, uses plain order
        /// quantities. Otherwise the template's distribute rule spreads the stock, and at least one
        /// line must end up with a positive quantity.
        /// </summary>
        protected void CalcDistributeQty(string skuId,List<WaveOrderDistributeInfo> distributeInfos, List<vinventory> invs, allocate_rule_detail rule)
        {
            if (this.waveTemplateData.Template.ALLOCATED_LEVEL == AllocatedLevel.Order.OrdinalCode() || string.IsNullOrEmpty(this.waveTemplateData.Template.DISTRIBUTE_RULE_ID))
            {
                this.DistributeByOrderQty(distributeInfos);
                return;
            }
            this.CheckDistributeRule(this.waveTemplateData.Template.DISTRIBUTE_RULE_ID);
            this.DistributeByRule(skuId, distributeInfos, invs, rule);
            this.CheckDistributeRuleValid(distributeInfos);
        }

        /// <summary>
        /// 通过订单数量进行分配
        /// </summary>
        /// <param name="distributeInfos"></param>
        protected void DistributeByOrderQty(List<WaveOrderDistributeInfo> distributeInfos)
        {
            foreach (WaveOrderDistributeInfo data in distributeInfos)
            {
                data.WAIT_DISTRIBUTE_QTY = data.ORDER_QTY - data.DISTRIBUTED_QTY;
            }
        }

        /// <summary>
        /// Spreads the SKU's free stock (the rows' available quantity) over the lines by the
        /// template's distribution rule at the allocation rule's package level; each line's share
        /// becomes the quantity it waits for.
        /// </summary>
        protected virtual void DistributeByRule(string skuId, List<WaveOrderDistributeInfo> distributeInfos, List<vinventory> invs, allocate_rule_detail rule)
        {
            // Lines are keyed by their distribute-info object so each computed DISTRIBUTE_QTY goes
            // back to the same line. A missing LINE_ID is sent as 0, and null available quantities
            // count as 0 in the total.
            var ruleService = this.unity.Resolve<DistributeRuleService>();
            ruleService.RegisterRule(this.waveTemplateData.Template.DISTRIBUTE_RULE_ID);
            var lines = distributeInfos.ToDictionary(n => n, n => new DistributeDetailQueryDTO
            {
                WAVE_ID = n.WAVE_ID,
                SHIPPING_ORDER_ID = n.SHIPPING_ORDER_ID,
                LINE_ID = n.LINE_ID.GetValueOrDefault(),
                CUSTOMER_ID = n.CUSTOMER_ID,
                OWNER_ID = n.OWNER_ID,
                SKU_OWNER_ID = n.SKU_OWNER_ID,
                SKU_ID = skuId,
                PACK_ID = n.PACK_ID,
                ORDER_QTY = n.ORDER_QTY,
                DISTRIBUTED_QTY = n.DISTRIBUTED_QTY
            });
            ruleService.CalcDistributeQty(invs.Sum(n => n.AVAILABLE_QTY.GetValueOrDefault()), lines.Values.ToList(), rule?.PACKAGE_LEVEL_SC);
            foreach (var line in lines)
            {
                line.Key.WAIT_DISTRIBUTE_QTY = line.Value.DISTRIBUTE_QTY;
            }
        }

        /// <summary>
        /// Throws naming the wave template when no distribute rule id is set.
        /// </summary>
        private void CheckDistributeRule(string distriRuleId)
        {
            if (string.IsNullOrEmpty(distriRuleId))
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]未设置分货规则"), C.R("WAVE_TEMPLATE_ID"), this.waveTemplateData.WaveTemplateId));
            }
        }

        /// <summary>
        /// Throws when the distribute rule gave every line a zero or negative quantity.
        /// </summary>
        protected virtual void CheckDistributeRuleValid(List<WaveOrderDistributeInfo> distributeInfos)
        {
            if (!distributeInfos.Any(n => n.WAIT_DISTRIBUTE_QTY > decimal.Zero))
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]设置有误,分货数量为0"), C.R("DISTRIBUTE_RULE_ID"), this.waveTemplateData.GetWaveTemplate().DISTRIBUTE_RULE_ID));
            }
        }

        #endregion

        /// <summary>
        /// Throws when the wave's detail lines carry more than one owner id.
        /// </summary>
        private void CheckOwnerUnique(List<string> ownerIds)
        {
            if (ownerIds.Count > 1)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]存在多个货主"), C.R("WAVE_ID"), this.relatedData.WaveId));
            }
        }

        /// <summary>
        /// Throws when the owner could not be loaded for the wave's owner id.
        /// </summary>
        private void CheckOwnerExist()
        {
            if (this.owner == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]货主不存在或已删除"), C.R("WAVE_ID"), this.relatedData.WaveId));
            }
        }

        /// <summary>
        /// Runs only at customer allocation level. Each order must have a customer id, which throws
        /// at the first gap; every distinct id must then resolve to a customer, and all missing ids
        /// are reported together in one error.
        /// </summary>
        private void CheckCustomers(List<string> shippingOrderIds)
        {
            if (this.waveTemplateData.GetWaveTemplate().ALLOCATED_LEVEL != AllocatedLevel.Customer.OrdinalCode())
            {
                return;
            }
            HashSet<string> customerIds = new HashSet<string>();
            foreach (string shippingOrderId in shippingOrderIds)
            {
                orderRelatedData.Register(shippingOrderId);
                string customerId = orderRelatedData.GetParter()?.CUSTOMER_ID;
                if (string.IsNullOrEmpty(customerId))
                {
                    throw new BusinessException(string.Format(C.R("{0}[{1}]客户不能为空"), C.R("SHIPPING_ORDER_ID"), shippingOrderId));
                }
                customerIds.Add(customerId);
            }

            var noCustomers = new List<string>(customerIds.Count);

            foreach (string customerId in customerIds)
            {
                customer c = this.partnerInfo.GetCustomer(customerId);
                if (c == null)
                {
                    noCustomers.Add(customerId);
                }
            }

            if (noCustomers.Count > 0)
            {
                throw new BusinessException(string.Format(C.R("ShippingWaveStockupModeStrategy_000008"), string.Join(",", noCustomers)));
            }
        }

        /// <summary>
        /// Throws when the template has no allocation rule id, unless IsIgnoreSetAllocatedRule is
        /// true.
        /// </summary>
        protected void CheckHasAllocateRuleId()
        {
            if (!this.IsIgnoreSetAllocatedRule && string.IsNullOrEmpty(this.waveTemplateData.GetWaveTemplate().ALLOCATED_RULE_ID))
            {
                throw new BusinessException(string.Format(C.R("Outbound_001238"), C.R("WAVE_TEMPLATE_ID"), this.waveTemplateData.WaveTemplateId));
            }
        }

        /// <summary>
        /// Throws when the wave has no detail lines, which also keeps the owner lookup from running
        /// on an empty list.
        /// </summary>
        protected void CheckHasVDetails(List<v_shipping_detail_list> details)
        {
            if (details.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("Outbound_001239"), C.R("WAVE_ID"), this.relatedData.WaveId));
            }
        }

        /// <summary>
        /// Throws when no allocation rule details were returned for a group lot.
        /// </summary>
        protected void CheckHasAllocateRuleDetails(string ruleId, List<allocate_rule_detail> allocateRuleDetails)
        {
            if (allocateRuleDetails.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("Outbound_001240"), C.R("ALLOCATE_RULE_ID"), ruleId));
            }
        }

        /// <summary>
        /// An empty rule list passes. Otherwise each detail's forced-matching fields are split and
        /// sorted, then compared with the first detail's by count and by position; any difference
        /// throws.
        /// </summary>
        private void CheckAllocateRuleForcedMatchingConsistence(string ruleId, List<allocate_rule_detail> ruleDetails)
        {
            if (ruleDetails.Count == 0)
            {
                return;
            }

            List<string> forcedMatching = string.IsNullOrEmpty(ruleDetails[0].FORCED_MATCHING) ? new List<string>() : ruleDetails[0].FORCED_MATCHING.Split(',').OrderBy(n => n).ToList();
            for (int i = 1; i < ruleDetails.Count; i++)
            {
                allocate_rule_detail ruleDetail = ruleDetails[i];
                List<string> fileds = string.IsNullOrEmpty(ruleDetail.FORCED_MATCHING) ? new List<string>() : ruleDetail.FORCED_MATCHING.Split(',').OrderBy(n => n).ToList();
                if (forcedMatching.Count != fileds.Count)
                {
                    throw new BusinessException(string.Format(C.R("Outbound_001241"), C.R("ALLOCATE_RULE_ID"), ruleId));
                }
                for (int j = 0; j < forcedMatching.Count; j++)
                {
                    if (forcedMatching[j] != fileds[j])
                    {
                        throw new BusinessException(string.Format(C.R("Outbound_001241"), C.R("ALLOCATE_RULE_ID"), ruleId));
                    }
                }
            }
        }
        #endregion
    }
}
