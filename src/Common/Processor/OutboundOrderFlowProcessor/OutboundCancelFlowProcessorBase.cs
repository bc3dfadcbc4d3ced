using Quantum.Framework;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Outbound.OutboundFlowProcessor;
using System;

namespace SCM.WMS7.Service.Common.Processor.OutboundOrderFlowProcessor
{
    public abstract partial class OutboundCancelFlowProcessorBase : IOutboundCancelFlowProcessor
    {
        protected IWmsWorkContext unity;

        public abstract int Step { get; }

        private ShippingOrderRelatedData relatedData;

        protected ShippingOrderRelatedData RelatedData => relatedData;

        private ShippingOrderOptions options;

        protected OutboundCancelFlowProcessorBase(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        /// <summary>
        /// Takes the order back from the step: the order processor of the step cancels it, within
        /// the caller's unit of work.
        /// </summary>
        public virtual void Exceute(string id)
        {
            var processor = CreateProcessor();
            InitProcess(processor);
            // The allocation, the pick and the stock-up are cancelled by their rows: the whole order's allocated (picked)
            // picks and its stock-up rows are handed on, as the order's own cancel (AllocationAppService.CancelAllocateAsPossible)
            // hands on its picks.
            (processor as OrderProcessor.AllocationProcessor)?.SetProcessData(RelatedData.GetPicks().Where(n => n.ALLOCATED_QTY > 0).ToList());
            (processor as OrderProcessor.PickProcessor)?.SetProcessData(RelatedData.GetPicks().Where(n => n.PICKED_QTY > 0).ToList());
            (processor as OrderProcessor.StockupProcessor)?.SetProcessData(RelatedData.GetStockupDetails());
            processor.Cancel(id);
        }

        /// <summary>
        /// The order processor of Step.
        /// </summary>
        private OutboundFlowAbstratorProcessor CreateProcessor()
        {
            if (Step == SCM.WMS7.DTO.Enum.OrderOptionStep.Allocate)
                return unity.Resolve<OrderProcessor.AllocationProcessor>();
            if (Step == SCM.WMS7.DTO.Enum.OrderOptionStep.Stockup)
                return unity.Resolve<OrderProcessor.StockupProcessor>();
            if (Step == SCM.WMS7.DTO.Enum.OrderOptionStep.Pick)
                return unity.Resolve<OrderProcessor.PickProcessor>();
            if (Step == SCM.WMS7.DTO.Enum.OrderOptionStep.Review)
                return unity.Resolve<OrderProcessor.ReviewProcessor>();
            if (Step == SCM.WMS7.DTO.Enum.OrderOptionStep.Weight)
                return unity.Resolve<OrderProcessor.WeightProcessor>();
            if (Step == SCM.WMS7.DTO.Enum.OrderOptionStep.Shipping)
                return unity.Resolve<OrderProcessor.ShippingProcessor>();
            if (Step == SCM.WMS7.DTO.Enum.OrderOptionStep.Wave)
                return unity.Resolve<OrderProcessor.WaveProcessor>();
            throw new NotSupportedException($"No order processor cancels step {Step}.");
        }

        public bool IsAutoExceuteNext => throw new NotImplementedException();

        protected ShippingOrderOptions Options => options;

        public void SetOptions(ShippingOrderOptions options)
        {
            this.options = options;
        }

        public void SetRelatedData(ShippingOrderRelatedData relatedData)
        {
            this.relatedData = relatedData;
        }

        /// <summary>
        /// 初始化处理器
        /// </summary>
        /// <param name="processor"></param>
        protected void InitProcess(OutboundFlowAbstratorProcessor processor)
        {
            // Turned off so the inner processor's changes stay in the caller's unit of work
            // instead of being committed step by step.
            processor.DisabledAutoCommit();
            // RelatedData is passed through so the inner processor works on the same loaded order
            // data as this cancel step.
            processor.SetRelatedData(RelatedData);
            processor.SetOptions(options);
            processor.IsUsedNewUpdateOrder = true;
        }
    }
}
