/*
 * Takes shipping orders out of a wave and undoes their allocation or stockup, depending on the
 * wave template. A caller first calls Init with the candidate order ids, the template and an
 * optional wave id. It may then set an explicit removal list, the empty-wave flag, auto-commit
 * suppression and a line filter, and finally calls Exceute. Exceute does nothing when
 * WHOLE_ORDER_ALLOCATE is empty or the CarryOnStockup ordinal. Otherwise it finds the orders to
 * remove, and for Chaos or SplitWave generate times deletes their wave_detail rows and clears
 * their wave flag. It then tags the orders with the stockout disease code, and for
 * FullDistributionAllocated cancels their allocation or stockup.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Extension;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Outbound;
using System;
using System.Linq;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.WaveProcessor
{
    /// <summary>
    /// 波次移除发货单
    /// </summary>
    public class WaveRemoveOrderProcessor : AppServiceBase
    {
        private readonly CrudRepositoryBase repo;
        /// <summary>
        /// Candidate order ids from Init; used only when no explicit removal list has been set.
        /// </summary>
        private List<string> orderIds;
        /// <summary>
        /// Optional; used only to decide whether the wave row itself is deleted.
        /// </summary>
        private string waveId;
        /// <summary>
        /// Must be set through Init before Exceute or WaveDistributionMode is used, since both
        /// dereference it.
        /// </summary>
        private wave_template template;

        /// <summary>
        /// 条件筛选
        /// </summary>
        private QueryModel queryModel;

        /// <summary>
        /// 禁止自动提交标识
        /// </summary>

        private bool isDisabledAutoCommit;

        /// <summary>
        /// 是否移除的是最后一个发货单
        /// </summary>
        private bool isRemoveIfEmptyWave;

        /// <summary>
        /// 波次分配方式
        /// </summary>
        private ExcuteMode? waveDistributionMode;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="unity">工作单元对象</param>
        /// <param name="unitOfWork">自定义数据访问上下文对象</param>
        /// <param name="unitOfWorkWrap">数据访问操作对象</param>
        public WaveRemoveOrderProcessor(IWmsWorkContext unity, UnitOfWork<Model.Models.scmwmsContext> unitOfWork, UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            repo = unity.Resolve<CrudRepositoryBase>();
        }

        /// <summary>
        /// 最终需要被移出的出单ID
        /// </summary>
        public List<string> RemoveOrderIds { get; private set; }

        /// <summary>
        /// 波次分配方式
        /// </summary>
        public ExcuteMode WaveDistributionMode
        {
            get
            {
                // Parsed once and cached; if DISTRIBUTION_MODE does not parse, Enum.TryParse sets
                // excute to the enum's default value, and that value is cached.
                if (!waveDistributionMode.HasValue)
                {
                    ExcuteMode excute = ExcuteMode.ValueBuilder;
                    Enum.TryParse(template.DISTRIBUTION_MODE, out excute);
                    waveDistributionMode = excute;
                }
                return waveDistributionMode.Value;
            }
            set
            {
                // A value set here replaces the one parsed from the template and also stops later
                // parsing.
                waveDistributionMode = value;
            }
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="orderIds">发货单ID</param>
        /// <param name="template">波次模板</param>
        /// <param name="waveId">波次单ID</param>
        public void Init(List<string> orderIds, wave_template template, string waveId = null)
        {
            // Init does not clear RemoveOrderIds, the filter or the flags, so on a reused instance
            // those keep their earlier values.
            this.orderIds = orderIds;
            this.template = template;
            this.waveId = waveId;
        }

        /// <summary>
        /// 设置移除的发货单
        /// </summary>
        /// <param name="orderIds">发货单ID列表
        /// 不设置时，初始化送入的发货单ID列表
        /// </param>
        public void SetRemoveOrderIds(List<string> orderIds)
        {
            // A non-null list set here is used as is by GetRemoveOrderId, which skips the status
            // filter.
            RemoveOrderIds = orderIds;
        }

        /// <summary>
        /// 设置最后一个发货单/出单明细 是否要移除波次
        /// </summary>
        /// <param name="isRemoveIfEmptyWave">默认为false不移除</param>
        public void SetIsRemoveIfEmptyWave(bool isRemoveIfEmptyWave)
        {
            this.isRemoveIfEmptyWave = isRemoveIfEmptyWave;
        }

        /// <summary>
        /// 设置是否禁止自动提交
        /// </summary>
        /// <param name="IsDisabledAutoCommit">是否禁止自动提交</param>
        public void SetIsDisabledAutoCommit(bool IsDisabledAutoCommit)
        {
            this.isDisabledAutoCommit = IsDisabledAutoCommit;
        }

        /// <summary>
        /// 设置筛选条件,根据发货单下的出单明细进行筛选
        /// </summary>
        /// <param name="details">发货单出单明细列表</param>
        public void SetDetailCondition(List<shipping_order_detail> details)
        {
            queryModel = new QueryModel();
            queryModel.Items = new List<ConditionItem>();
            var dic = details.GroupBy(p => p.SHIPPING_ORDER_ID).ToDictionary(k => k.Key, v => v.Select(s => s.LINE_ID).ToList());
            // A shared GUID prefix plus the order id gives every order its own OrGroup value,
            // shared by that order's id condition and its line-id condition.
            var orGroupBase = CommonMethod.GenerateGUID();
            foreach (var d in dic)
            {
                queryModel.Items.Add(new ConditionItem()
                {
                    Field = "SHIPPING_ORDER_ID",
                    Method = QueryMethod.EqualsTo,
                    Value = d.Key,
                    OrGroup = orGroupBase + "," + d.Key
                });

                // The lines are matched against ORDER_LINE_ID, because the filter is later applied
                // to pick or stockup details, not to order details.
                queryModel.Items.Add(new ConditionItem()
                {
                    Field = "ORDER_LINE_ID",
                    Method = QueryMethod.In,
                    Value = d.Value.ToArray(),
                    OrGroup = orGroupBase + "," + d.Key
                });
            }
        }

        /// <summary>
        /// 执行
        /// </summary>
        public void Exceute()
        {
            if (string.IsNullOrEmpty(template.WHOLE_ORDER_ALLOCATE) ||
                template.WHOLE_ORDER_ALLOCATE.IsIn(WholeOrderAllocate.CarryOnStockup.Ordinal().ToString()))
            {
                return;
            }
            // Stored back on the property so that Remove, SetDiseaseType and Cancel all work on
            // the same list.
            RemoveOrderIds = GetRemoveOrderId();
            if (!RemoveOrderIds.Any())
            {
                return;
            }
            // Order matters: the orders are detached first, then tagged, then their allocation or
            // stockup is cancelled.
            Remove();
            SetDiseaseType();
            Cancel();
        }

        /// <summary>
        /// 获取移除的发货单
        /// </summary>
        /// <returns></returns>
        private List<string> GetRemoveOrderId()
        {
            // Exceute stores its result here, so a second Exceute on the same instance reuses the
            // first list.
            if (RemoveOrderIds != null)
            {
                return RemoveOrderIds;
            }
            var query = repo.GetQueryableByQuery<shipping_order>(x => orderIds.Contains(x.SHIPPING_ORDER_ID));
            // Allocate mode keeps orders whose status is still below Allocated; every other mode
            // keeps orders whose stockup status is below Stockup.
            if (WaveDistributionMode == ExcuteMode.Allocate)
            {
                query = query.Where(x => x.ORDER_STATUS_SC < OrderStatus.Allocated);
            }
            else
            {
                query = query.Where(x => x.STOCKUP_STATUS_SC < OrderStockupStatus.Stockup);
            }
            return query.Select(x => x.SHIPPING_ORDER_ID).ToList();
        }

        /// <summary>
        /// 移除发货单、波次出单关系表
        /// </summary>
        private void Remove()
        {
            // For other generate times nothing is detached here, but SetDiseaseType and Cancel
            // still run.
            if (template.WAVE_GENERATE_TIME.IsNotIn(WaveGenerateTime.Chaos.OrdinalCode(),
                WaveGenerateTime.SplitWave.OrdinalCode()))
            {
                return;
            }
            try
            {
                var outboundFunction = Unity.Resolve<OutboundFunction>();
                //最多处理1000条发货单数据
                var itemBatch = new BatchProcess<string>(RemoveOrderIds, 1000);
                while (!itemBatch.IsProcessEnd)
                {
                    var orderIds = itemBatch.GetProcessData();
                    var condition = new QueryModel();
                    condition.Items.Add(new ConditionItem()
                    {
                        Field = "SHIPPING_ORDER_ID",
                        Method = QueryMethod.In,
                        Value = orderIds
                    });

                    UnitOfWorkWrap.BatchDelete<wave_detail>(condition);
                    // Runs per batch, right after that batch's wave_detail rows are deleted.
                    outboundFunction.CancelShippingOrderIsWave(orderIds, Unity);
                }
                if (isRemoveIfEmptyWave && !string.IsNullOrEmpty(waveId))
                {
                    // The wave row is deleted only when its wave_detail count equals the number of
                    // removed orders, and only if the flag is set and a wave id was given.
                    if (repo.GetQueryableByQuery<wave_detail>(x => x.WAVE_ID == waveId).Count() == RemoveOrderIds.Count)
                    {
                        repo.Delete<wave>(waveId);
                    }
                }
                // With auto-commit disabled, the caller is responsible for committing the
                // deletions.
                if (!isDisabledAutoCommit)
                {
                    this.Commit();
                }
            }
            catch (Exception ex)
            {
                // Logs the failure and rethrows the original exception, so Exceute stops before
                // tagging or cancelling.
                LogExExt.LogFullException("移出波次单失败:", ex);
                throw;
            }
        }

        /// <summary>
        /// 标记发货单病单失败原因
        /// </summary>
        private void SetDiseaseType()
        {
            try
            {
                // Worked cases: an empty type becomes the code, a list that contains "Pick" is
                // left as is, and "X" becomes "X," followed by the code.
                var code = DiseaseType.Stockout.Code();
                var orders = repo.GetByIDs<shipping_order>(x => x.SHIPPING_ORDER_ID, RemoveOrderIds);
                foreach (var group in orders)
                {
                    if (string.IsNullOrWhiteSpace(group.DISEASE_TYPE_SC))
                    {
                        group.DISEASE_TYPE_SC = code;
                        continue;
                    }
                    if (group.DISEASE_TYPE_SC.Split(",").Contains("Pick"))
                    {
                        continue;
                    }
                    group.DISEASE_TYPE_SC += $",{code}";
                }
                if (!isDisabledAutoCommit)
                {
                    this.Commit();
                }
            }
            catch (Exception ex)
            {
                LogExExt.LogFullException("标记缺货病单失败:", ex);
                throw;
            }
        }

        /// <summary>
        /// 取消分配/备货
        /// </summary>
        private void Cancel()
        {
            // Allocation or stockup is cancelled only for the FullDistributionAllocated setting.
            if (template.WHOLE_ORDER_ALLOCATE != WholeOrderAllocate.FullDistributionAllocated.OrdinalCode())
            {
                return;
            }
            try
            {
                if (WaveDistributionMode == ExcuteMode.Allocate)
                {
                    CancelAllocate();
                }
                else
                {
                    CancelStockup();
                }


            }
            catch (Exception ex)
            {
                LogExExt.LogFullException("取消分配/备货失败:", ex);
                throw;
            }
        }

        /// <summary>
        /// 取消分配
        /// </summary>
        public void CancelAllocate()
        {
            var outboundController = Unity.Resolve<OrderProcessor.AllocationProcessor>();
            var details = repo.GetByIDs<shipping_pick_detail>(x => x.SHIPPING_ORDER_ID, RemoveOrderIds);
            // A filter from SetDetailCondition narrows the rows to the listed order lines; without
            // it, every pick row of the removed orders is cancelled.
            if (queryModel != null && queryModel.Items.Any())
            {
                details = details.AsQueryable().Where(queryModel).ToList();
            }
            // Stops the processor from committing per order, so one Commit at the end covers all
            // groups; that Commit runs even when isDisabledAutoCommit is set.
            outboundController.DisabledAutoCommit();
            var dataGroup = details.GroupBy(x => x.SHIPPING_ORDER_ID).ToList();
            foreach (var group in dataGroup)
            {
                // Each order's rows are handed over before Cancel is called with that order's id.
                outboundController.SetProcessData(group.ToList());
                outboundController.Cancel(group.Key);
            }
            //出现手动提交改为自动提交
            this.Commit();
        }

        /// <summary>
        /// 取消备货
        /// </summary>
        public void CancelStockup()
        {
            var outboundController = Unity.Resolve<OrderProcessor.StockupProcessor>();
            // Same flow as CancelAllocate, but it reads stockup rows and uses the stockup
            // processor.
            var details = repo.GetByIDs<shipping_stockup_detail>(x => x.SHIPPING_ORDER_ID, RemoveOrderIds);
            if (queryModel != null && queryModel.Items.Any())
            {
                details = details.AsQueryable().Where(queryModel).ToList();
            }
            outboundController.DisabledAutoCommit();
            var dataGroup = details.GroupBy(x => x.SHIPPING_ORDER_ID).ToList();

            ((OutboundFlowAbstratorProcessor)outboundController).SetOptions(new ShippingOrderOptions
            {
                ProhibitUpdateOrder = true
            });
            
            // The ProhibitUpdateOrder option set just above applies to every order cancelled in
            // this loop; the cast above throws if the resolved processor is not an
            // OutboundFlowAbstratorProcessor.
            foreach (var group in dataGroup)
            {
                outboundController.SetProcessData(group.ToList());
                outboundController.Cancel(group.Key);
            }
            //出现手动提交改为自动提交
            this.Commit();

        }

    }
}
