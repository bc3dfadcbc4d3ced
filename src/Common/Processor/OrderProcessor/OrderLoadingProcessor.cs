/*
 * Records loading of an outbound shipping order as one step of the outbound flow, and its
 * cancellation. Callers pass the batch of load records through SetProcessData, and optionally
 * options through SetOptions, before the base flow runs. The methods here then read that batch
 * together with the request's cached picks and order details. In the legacy path the batch decides
 * whether the whole order is loaded, and that result drives the order status and this step's
 * process record. In the new version the batch only sets the IS_LOAD flag on its picks. A
 * per-owner system setting, read once and then kept, gates the order-status update.
 */
namespace SCM.WMS7.Service.Common.Processor.OrderProcessor
{
    using System;
    using Quantum.Framework;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common.Cache;
    using System.Collections.Generic;
    using System.Linq;
    using Quantum.FrameWorkCore.WebUI;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.FrameWorkCore.BaseClass.Service;

    /// <summary>
    /// 装货单装货
    /// </summary>
    public class OrderLoadingProcessor : OutboundFlowAbstratorProcessor, ICancelProcessor
    {
        /// <summary>
        /// 步骤管理器
        /// </summary>
        private ProcessStepManager stepManager;

        /// <summary>
        ///  装货装车配置
        /// </summary>
        private ShippingOrderOptions options;

        /// <summary>
        /// 要处理的数据
        /// </summary>
        private List<load_order_detail> processLoadOrderDetails;

        /// <summary>
        /// 是否完整完成
        /// </summary>
        private bool isCompleted;

        /// <summary>
        /// Null until IsProcessLoadFlow first reads the owner setting; after that it holds the
        /// answer for the life of this instance.
        /// </summary>
        private bool? isProcessLoadFlow;

        /// <summary>
        /// 是否启用新版操作流程
        /// </summary>
        public bool IsNewVersion { get; set; }

        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="unity">上下文</param>
        public OrderLoadingProcessor(IWmsWorkContext unity)
            : base(unity)
        {
            // Holds the process list registered in UpdateShippingOrderProcess and rebuilds the
            // plain-text operation flow from it.
            this.stepManager = new ProcessStepManager(ProcessStepManager.OT, unity);
            // Its callers (the load order's add, delete and completion) hand it no order data: the request's order cache, as WaveProcessor gives its workers.
            SetRelatedData(unity.Resolve<Cache.CacheShippingOrderRelatedData>());
        }

        /// <summary>
        /// 获取是否启用装车模式 
        /// </summary>
        private bool IsProcessLoadFlow
        {
            get
            {
                // The setting lookup runs only on first use; later reads return the stored value.
                if (!this.isProcessLoadFlow.HasValue)
                {
                    this.isProcessLoadFlow = this.GetOrderIsProcessLoadFlowSetting();
                }
 
                return this.isProcessLoadFlow.Value;
            }
        }

        /// <summary>
        /// 操作步骤
        /// </summary>
        public override int Step
        {
            get
            {
                return OrderOptionStep.Loading;
            }
        }

        /// <summary>
        /// 复位状态
        /// </summary>
        protected override void Reset()
        {
            // Only the completion flag is cleared. The batch, options and cached setting stay, so
            // a reused instance keeps its last batch until SetProcessData is called again.
            isCompleted = false;
        }

        /// <summary>
        /// 设置装货记录
        /// </summary>
        /// <param name="loadOrderDetails">装货记录信息</param>
        public void SetProcessData(List<load_order_detail> loadOrderDetails)
        {
            this.processLoadOrderDetails = loadOrderDetails;
        }

        /// <summary>
        /// Holds a single null entry rather than real shipping order details, because this step
        /// works from the load batch instead.
        /// </summary>
        protected override List<shipping_order_detail> ProcessDetails => new List<shipping_order_detail> { null };

        protected override void Processor()
        {
            // The new version skips the quantity check, so isCompleted keeps its reset value of
            // false.
            if (IsNewVersion)
            {
                ProcessorNew();
                return;
            }

            CheckProcessLoadOrderDetails();

            // Sums the stored load quantity for this order and adds the batch on top. For example,
            // 30 stored plus 20 in the batch against an order total of 50 gives 50 >= 50, so the
            // order is complete.
            var totalLoadQty = this.Repo.GetQueryableByQuery<load_order_detail>(n => n.SHIPPING_ORDER_ID == this.Order.SHIPPING_ORDER_ID, false).Select(n => n.LOAD_QTY).Sum().GetValueOrDefault();
            ////累计的装货量
            totalLoadQty += this.processLoadOrderDetails.Sum(n => n.LOAD_QTY).GetValueOrDefault();
            this.isCompleted = totalLoadQty >= this.Order.TOTAL_ORDER_QTY.GetValueOrDefault();
        }

        /// <summary>
        /// Only the new version does work on cancel; the legacy path leaves the state as Reset left
        /// it.
        /// </summary>
        protected override void CancelProcessor()
        {
            if (IsNewVersion)
            {
                ProcessorNew();
                return;
            }
        }

        protected override void PreProcessor()
        {
            base.PreProcessor();
            ResetProcessIgnoreStatus();
        }

        protected override void PreCancelProcess()
        {
            base.PreCancelProcess();
            ResetProcessIgnoreStatus();
        }

        private void ResetProcessIgnoreStatus()
        {
            if (IsNewVersion)
            {
                // When the owner's load-flow setting is off, status handling is ignored for this
                // run. The setting is not consulted outside the new version.
                this.IsProcessIgnoreStatus = !this.IsProcessLoadFlow;
            }
        }

        private void ProcessorNew()
        {
            CheckProcessLoadOrderDetails();
            // Distinct pick ids of the batch select which cached picks get their load flag
            // changed.
            var pickIds = this.processLoadOrderDetails.Select(n => n.PICK_ID).Distinct().ToHashSet();
            foreach (var pickItem in this.relatedData.GetPicks().Where(n => pickIds.Contains(n.PICK_ID)))
            {
                // A forward run writes "N" and a cancel writes "Y". The picks are cached objects,
                // so the change lives in the request's related data.
                pickItem.IS_LOAD = IsForward ? "N" : "Y";
            }
        }

        /// <summary>
        /// 获取出库单-是否启用装车流程
        /// </summary>
        /// <returns>是否启用</returns>
        private bool GetOrderIsProcessLoadFlowSetting()
        {
            // Read for the order's owner, so orders of different owners can follow different
            // flows.
            return CacheSysSetting.IsSettingSwitchOn(this.unity, "SYS-10096", this.Order.OWNER_ID, false);
        }

        /// <summary>
        /// Every path that reads the batch calls this first, except the two public status updaters.
        /// </summary>
        private void CheckProcessLoadOrderDetails()
        {
            if (processLoadOrderDetails == null || processLoadOrderDetails.Count == 0)
            {
                throw new BusinessException(C.R("Processor_OrderProcessor_000002"));
            }
        }

        /// <summary>
        /// 获取出库单状态
        /// </summary>
        /// <returns>出库单状态</returns>
        protected override int? GetShippingOrderStatus()
        {
            // Only a forward run that loads the whole order lets the base class pick the next
            // status. Otherwise the result is OrderLoading when complete, including a completed
            // cancel, and PartOrderLoading when not.
            if (this.IsForward && this.isCompleted)
            {
                return base.GetShippingOrderStatus();
            }

            return this.isCompleted ? OrderStatus.OrderLoading : OrderStatus.PartOrderLoading;
        }

        /// <summary>
        /// 处理操作流程
        /// </summary>
        /// <param name="orgStatus">原始单据状态</param>
        protected override void UpdateShippingOrderProcess(int orgStatus)
        {
            //// 更新本次步骤
            var process = this.Process;
            // An incomplete load marks the step Processing; a complete one sets the status
            // described in UpdateProcess.
            this.UpdateProcess(process, !this.isCompleted);

            // 更新最新流程至管理器
            this.stepManager.Register(this.Step, this.AllProcess
                .Select(n => new ProcessStatusList
                {
                    Descr = n.EXECUTE_OPSTEP_DESCR,
                    Status = n.EXECUTE_OPSTEP_SC,
                    SeqNo = n.SEQ_NO.GetValueOrDefault(),
                }).ToList());

            // A JSON flow is patched by step code and status. Otherwise the "-->"-separated text
            // is split and regenerated by the step manager from the list just registered, which is
            // why Register must come first.
            if (this.OrderProcess.ORDER_OPERATION_FLOW.IsJson())
            {
                this.OrderProcess.ORDER_OPERATION_FLOW = this.OrderProcess.ORDER_OPERATION_FLOW.JsonGenerateOperationFlowStatus(process.EXECUTE_OPSTEP_SC, process.PROCESS_STATUS);
            }
            else
            {
                this.OrderProcess.ORDER_OPERATION_FLOW = this.stepManager.GenerateOperationFlowStatus(
                this.Order.SHIPPING_ORDER_ID,
                this.OrderProcess.ORDER_OPERATION_FLOW.Split(new string[] { "-->" }, System.StringSplitOptions.RemoveEmptyEntries).ToList(),
                process.PROCESS_STATUS,
                process.EXECUTE_OPSTEP_DESCR);
            }

            this.Operation();
        }

        /// <summary>
        /// 更新操作进程
        /// </summary>
        /// <param name="process">操作进程</param>
        /// <param name="isInCompleted">是否未完成</param>
        private void UpdateProcess(shipping_process_list process, bool isInCompleted)
        {
            // 处理业务中
            if (isInCompleted)
            {
                // Processing while partly loaded.
                process.PROCESS_STATUS = ProcessStatus.Processing;
            }
            else
            {
                // Completing forward resets the step to New, while completing a cancel marks it
                // Complete.
                process.PROCESS_STATUS = this.IsForward ? ProcessStatus.New : ProcessStatus.Complete;
            }

            // 新建状态
            if (process.PROCESS_STATUS == ProcessStatus.New)
            {
                // Returning to New clears both timestamps so the step reads as not started.
                process.EXECUTE_B_DATE = null;
                process.EXECUTE_E_DATE = null;
            }
            else if (process.PROCESS_STATUS == ProcessStatus.Processing)
            {
                // An existing start time is kept across partial loads; the end time stays empty
                // until completion.
                if (process.EXECUTE_B_DATE == null)
                {
                    process.EXECUTE_B_DATE = DateTime.Now;
                }

                process.EXECUTE_E_DATE = null;
            }
            else
            {
                // On completion, timestamps already set are kept and only missing ones are filled
                // with the current time.
                if (process.EXECUTE_B_DATE == null)
                {
                    process.EXECUTE_B_DATE = DateTime.Now;
                }

                if (process.EXECUTE_E_DATE == null)
                {
                    process.EXECUTE_E_DATE = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// 设置操作配置
        /// </summary>
        /// <param name="options">操作配置</param>
        public void SetOptions(ShippingOrderOptions options)
        {
            this.options = options;
        }

        public LoadOrderService.LoadOrderOption LoadOptions
        {
            get
            {
                // With no options set, a default LoadOrderOption is created and stored.
                if (options == null)
                {
                    options = new LoadOrderService.LoadOrderOption();
                }

                // If SetOptions stored a ShippingOrderOptions that is not a LoadOrderOption, the
                // cast yields null.
                return this.options as LoadOrderService.LoadOrderOption;
            }
        }

        /// <inheritdoc />
        protected override void UpdateOrderInfo()
        {
        }

        private void CancelProcessor2()
        {
            var totalLoadQty = this.GetTotalLoadQty();
            // Completion here means nothing remains loaded. For example, 20 stored minus a forward
            // batch of 20 gives 0, so the flag is true.
            this.isCompleted = totalLoadQty == decimal.Zero;
        }

        private decimal GetTotalLoadQty()
        {
            CheckProcessLoadOrderDetails();

            var totalLoadQty = this.Repo.GetQueryableByQuery<load_order_detail>(n => n.SHIPPING_ORDER_ID == this.Order.SHIPPING_ORDER_ID, false).Select(n => n.LOAD_QTY).Sum().GetValueOrDefault();
            // When the options ask for it and the batch is not empty, a forward run subtracts the
            // batch from the stored sum; a cancel run leaves the stored sum unchanged.
            if (LoadOptions.IsUseProcessData && !StringHelper.IsEmpty(processLoadOrderDetails))
            {
                var thisQtyTotal = processLoadOrderDetails.Sum(s => s.LOAD_QTY);
                if (IsForward) 
                {
                    // 正向 减少当前总量
                    totalLoadQty -= thisQtyTotal.GetValueOrDefault();
                }
            }

            return totalLoadQty;
        }

        public void UpdateShippingOrderDetailStatus()
        {
            // Needs SetProcessData first: the batch is read without the empty check.
            var pickIdList = processLoadOrderDetails.Select(p => p.PICK_ID).Distinct().ToList();
            var picks = relatedData.GetPicks().Where(p => pickIdList.Contains(p.PICK_ID)).ToList();
            var lineIds = picks.Select(p => p.ORDER_LINE_ID).Distinct().ToList();
            var shippingOrderIds = picks.Select(p => p.SHIPPING_ORDER_ID).Distinct().ToList();
            // Details are matched by line id only, taken from the batch's cached picks.
            var details = relatedData.GetDetails().Where(p => lineIds.Contains(p.LINE_ID)).ToList();
            var loadDetails = repo.GetQueryableByQuery<load_order_detail>(p => shippingOrderIds.Contains(p.SHIPPING_ORDER_ID) && lineIds.Contains(p.ORDER_LINE_ID), false).ToList();
            // On a forward run using the batch, stored rows matching a batch row's LOAD_ID and
            // LINE_ID are dropped, so the per-line status is computed without them.
            if (LoadOptions.IsUseProcessData && !StringHelper.IsEmpty(processLoadOrderDetails) && IsForward)
            {
                var groupList = processLoadOrderDetails.GroupBy(g => g.LOAD_ID).ToList();
                foreach (var item in groupList)
                {
                    var loadLineIds = item.Select(s => s.LINE_ID).ToList();
                    loadDetails.RemoveAll(r => r.LOAD_ID == item.Key && loadLineIds.Contains(r.LINE_ID));
                }
            }

            foreach (var detailItem in details)
            {
                // The computed status can be replaced below when the flow contains the "落箱" step.
                detailItem.ORDER_STATUS_SC = outcommonmethod.GetShippingOrderDetailStatus(detailItem.SHIPPING_ORDER_ID, detailItem.LINE_ID, unity, detailItem, null, loadDetails);
                if (this.IsForward)
                {
                    if (this.relatedData.GetAllProcess().FirstOrDefault(p => p.EXECUTE_OPSTEP_DESCR == "落箱") != null)
                    {
                        // With the "落箱" step present, any remaining row of this order line still
                        // in Load status gives PartOrderLoading. Failing that, shipped plus picked
                        // reaching the ordered quantity, with every cached pick bound to a
                        // container, gives ShippingContainer. Failing that, any batch pick bound
                        // to a container gives PartShippingContainer.
                        if (loadDetails.Where(p => p.SHIPPING_ORDER_ID == detailItem.SHIPPING_ORDER_ID && p.ORDER_LINE_ID == detailItem.LINE_ID).ToList().Any(p => p.LOAD_STATUS == LoadOrderStatus.Load.ToString()))
                        {
                            detailItem.ORDER_STATUS_SC = OrderStatus.PartOrderLoading;
                        }
                        else if (detailItem.SHIPPED_QTY + detailItem.PICKED_QTY >= detailItem.ORDER_QTY && this.relatedData.GetPicks().All(p => p.IS_BIND_CONTAINER == "Y"))
                        {
                            detailItem.ORDER_STATUS_SC = OrderStatus.ShippingContainer;
                        }
                        else if (picks.Any(p => p.IS_BIND_CONTAINER == "Y"))
                        {
                            detailItem.ORDER_STATUS_SC = OrderStatus.PartShippingContainer;
                        }
                    }
                }

                // Each detail is auto-filled and then queued as an update.
                new BaseService().AutoFillModelData(detailItem);
                this.repo.Update(detailItem);
            }
        }

        public void UpdateShippingPickDetailStatus(int step)
        {
            // Every cached pick in the batch gets the given step as its status, whatever its
            // current status.
            var pickIdList = this.processLoadOrderDetails.Select(p => p.PICK_ID).Distinct().ToList();
            foreach (var p in this.relatedData.GetPicks().Where(p => pickIdList.Contains(p.PICK_ID)).ToList())
            {
                p.ORDER_STATUS_SC = step;
                new BaseService().AutoFillModelData(p);
                this.repo.Update(p);
            }
        }

        public override void UpdateOrderStatus2()
        {
            // With the owner's load-flow setting off, the order status is left unchanged.
            if (!this.IsProcessLoadFlow)
            {
                return;
            }
            base.UpdateOrderStatus2();
        }
    }
}
