/*
 * Weighing step of the outbound flow. It processes no details and does no step work of its own.
 * What it changes is the order status and the step's process record, both derived from
 * ShippingWeightService, which reports whether all packings or any packing have been weighed.
 * Forward moves use the base status logic, and other moves use the weighed-packing checks here.
 */
using Dapper;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.UoF.Transaction;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.Core.StandardLib.Data;
using SCM.WMS7.DTO.Const;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inspection;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Platform;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.OrderProcessor
{
    /// <summary>
    /// 称重
    /// </summary>
    public class WeightProcessor : OutboundFlowAbstratorProcessor
    {
        public WeightProcessor(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
            this.weightService = unity.Resolve<ShippingWeightService>();
            // Its callers (the weighing of a carton) hand it no order data: the request's order cache, as OrderLoadingProcessor takes.
            SetRelatedData(unity.Resolve<Cache.CacheShippingOrderRelatedData>());
        }

        private ShippingWeightService weightService;

        public override int Step => OrderOptionStep.Weight;
        public override bool IsCancelAllowNextPartProcess => false;
        /// <summary>
        /// Partial completion of the previous flow is allowed unless setting SYS-10073 is on.
        /// </summary>
        protected override bool IsLastFlowCanPart => !sysSetting.IsSettingSwitchOn("SYS-10073");
        protected override bool IsNotProcessDetail => true;
        protected override List<shipping_order_detail> ProcessDetails => new();
        protected override void Processor()
        {

        }

        protected override void CancelProcessor()
        {

        }

        protected override void UpdateOrderInfo()
        {
        }
        shipping_process_list ReviewProcess => relatedData.GetProcess(OrderOptionStep.Review);
        /// <summary>
        /// In the non-forward branch the order status is set before the process record, and then
        /// Operation runs.
        /// </summary>
        public override  void UpdateOrderStatus2()
        {
            if (IsForward)
            {
                base.UpdateOrderStatus2();
            }
            else
            {
                UpdateOrderStatusT2();
                UpdateOrderProcess();
                Operation();
            }
        }
        void UpdateOrderStatusT2()
        {
            // Status changes only when the current status passes the part-or-earlier check and the
            // order has a review process; for example, all packings weighed gives Weighted, and
            // only some gives PartWeighted.
            if (aiqb.HasPartStausOrBeforeStep(Order.ORDER_STATUS_SC)  && ReviewProcess != null)
            {
                if (weightService.IsAllPackingWeighted)
                {
                    Order.ORDER_STATUS_SC = OrderStatus.Weighted;
                }
                else
                {
                    Order.ORDER_STATUS_SC = OrderStatus.PartWeighted;
                }
            }
        }

        public void CheckOrderCanWeight()
        {
            CheckExist();
            CheckShippingOrderStatus();
        }

        /// <summary>
        /// The record becomes Complete once all packings are weighed and Processing otherwise, and
        /// the overload then applies it.
        /// </summary>
        void UpdateOrderProcess()
        {
            var process = Process;
            if (weightService.IsAllPackingWeighted)
            {
                process.PROCESS_STATUS = ProcessStatus.Complete;
            }
            else
            {
                process.PROCESS_STATUS = ProcessStatus.Processing;
            }
            UpdateOrderProcess(process);
        }

        /// <summary>
        /// The step counts as present once any packing is weighed.
        /// </summary>
        protected override bool HasCurrentStep()
        {
            return weightService.HasPackingWeighted();
        }
    }
}
