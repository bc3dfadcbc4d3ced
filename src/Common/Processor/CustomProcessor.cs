/*
 * Marks one configurable step of a shipping order's process list complete, or returns it to new.
 * SetProcessData only records the order ID; Exceute and CancelAll load the order's
 * shipping_process and its steps by SEQ_NO, update the row whose EXECUTE_OPSTEP_SC equals
 * CustomStep, recompute the operation flow and commit. Both return without changes when there is
 * no process record or no row for the step.
 */
using System;
using System.Linq;
using Quantum.FrameWorkCore;
using SCM.WMS7.Service.Common.Processor;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.Processor
{
    public class CustomProcessor : OutboundProcessor
    {
        private string OrderId;

        public CustomProcessor(IWmsWorkContext unity) : base(unity)
        {
        }
        /// <summary>
        /// Only the detail's SHIPPING_ORDER_ID is kept; the flags and order argument are ignored,
        /// so Exceute works on the whole order.
        /// </summary>
        public override void SetProcessData(shipping_order_detail detail,
            bool isEndProcess = true,
            bool isUpdateOrder = true,
            shipping_order order = null, bool isAutoCommit =true)
        {
            OrderId = detail.SHIPPING_ORDER_ID;
        }

        /// <summary>
        /// Set by the caller; Step and Description return these values, so CustomStep picks which
        /// process-list row is updated.
        /// </summary>
        public int CustomStep { get; set; }
        public string CustomStepDescription { get; set; }

        protected override string Description => CustomStepDescription;
        protected override int Step => CustomStep;

        public override void Exceute()
        {
            IsForward = false;
            var process = aiqm.GetByID<shipping_process>(OrderId);
            if (process == null)
                return;

            CommonMethod.CheckShippingOrderStatus(OrderId, Step);

            var opList = aiqm.GetByQuery<shipping_process_list>(q => q.ORDER_ID == OrderId).OrderBy(o => o.SEQ_NO).ToList();

            //更新当前步的状态
            var curr = opList.FirstOrDefault(q => q.ORDER_ID == OrderId && q.EXECUTE_OPSTEP_SC == Step);
            if (curr != null)
            {
                curr.PROCESS_STATUS = ProcessStatus.Complete;
                curr.EXECUTE_E_DATE = DateTime.Now;
                // A step never started gets the same begin time as its end, while an existing
                // begin time is kept.
                curr.EXECUTE_B_DATE = curr.EXECUTE_B_DATE == null ? DateTime.Now : curr.EXECUTE_B_DATE;

                aiqm.Update<shipping_process_list>(curr);

                // Computed after curr's status changes in memory; curr is an element of opList, so
                // the new flow sees the updated step.
                process.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(OrderId, process.ORDER_OPERATION_FLOW, opList);

                var order = aiqm.GetByID<shipping_order>(process.ORDER_ID);

                aiqm.Update<shipping_process>(process);

                aiql.Commit();
            }
        }

        public override void CancelAll()
        {
            IsForward = true;
            var process = aiqm.GetByID<shipping_process>(OrderId);
            if (process == null)
                return;

            var opList = aiqm.GetByQuery<shipping_process_list>(q => q.ORDER_ID == OrderId).OrderBy(o => o.SEQ_NO).ToList();
            var curr = opList.FirstOrDefault(q => q.ORDER_ID == OrderId && q.EXECUTE_OPSTEP_SC == Step);
            if (curr != null)
            {
                // Undo clears both times as well as the status, so a later Exceute stamps a fresh
                // begin time.
                curr.PROCESS_STATUS = ProcessStatus.New;
                curr.EXECUTE_E_DATE = null;
                curr.EXECUTE_B_DATE = null;

                aiqm.Update<shipping_process_list>(curr);

                process.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(OrderId, process.ORDER_OPERATION_FLOW, opList);

                var order = aiqm.GetByID<shipping_order>(process.ORDER_ID);

                aiqm.Update<shipping_process>(process);

                aiql.Commit();
            }
        }

        /// <summary>
        /// Reset and UpdateOrderInfo are overridden empty, so whatever the base processor calls
        /// them for does nothing for this step.
        /// </summary>
        protected override void Reset()
        {
            
        }

        protected override void UpdateOrderInfo()
        {
            
        }

        protected override void CheckShippingOrderStatus(bool isForward = false)
        {
            base.CheckShippingOrderStatus(isForward);
        }
    }
}
