/*
 * Base class for outbound customized flow steps. The seed Id is a button name, and the first read
 * of Customized loads that button's owner setting to get the step code and the part/complete
 * statuses. Reset drops the cached options so the next read reloads them. Completing the step
 * marks its process row Complete, recomputes the outbound flow and then runs Operation.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.ExpressionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System;

namespace SCM.WMS7.Service.Common.Processor.CustomizedProcessor
{
    public abstract class OutboundCustomizedFlowAbstratorProcessor : OutboundFlowAbstratorProcessor, ICustomizedProcessor
    {
        private CustomizedOptional randamCustomized;
        private CustomizedOptional customized;
        public OutboundCustomizedFlowAbstratorProcessor(IWmsWorkContext unity) : base(unity)
        {
        }
        public CustomizedOptional Customized
        {
            get
            {
                if (customized == null)
                {
                    // A setting for this button must exist; the response is used without a null
                    // check, and StepDescr is not carried over from the seed.
                    var response = ownerData.GetOwnerOpSettingUdf(OrderProcess.OOPS_GUID, n => n.BUTTON_NAME == randamCustomized.Id);
                    customized = new CustomizedOptional
                    {
                        Id = randamCustomized.Id,
                        StepCode = Convert.ToInt32(Convert.ToDecimal(response.EXECUTE_STEP_CODE)),
                        PartStatus = response.PART_STATUS,
                        CompleteStatus = response.COMPLETE_STATUS,
                    };
                }

                return customized;
            }
            set
            {
                randamCustomized = value;
            }
        }

        public override int Step => Customized.StepCode;
        protected override bool IsLastFlowCanPart => Customized.HasPartStaus;

        protected override void Reset()
        {
            base.Reset();
            // Clearing the cache makes the next Customized read query the setting again.
            customized = null;
        }

        protected override int? GetShippingOrderStatus()
        {
            // Returns null when no status is configured, so the order status is left unchanged.
            if (!Customized.HasStaus) return null;

            if (!Customized.HasPartStaus)
            {
                return Convert.ToInt32(Customized.CompleteStatus);
            }

            var preProcess = PreviousProcess;
            // With part status configured, a previous step still Processing yields PART_STATUS; no
            // previous step or a completed one yields COMPLETE_STATUS.
            return preProcess == null || preProcess.PROCESS_STATUS == ProcessStatus.Complete
                ? Convert.ToInt32(Customized.CompleteStatus)
                : Convert.ToInt32(Customized.PartStatus);
        }

        protected override void UpdateShippingOrderProcess(int orgStatus)
        {
            var orderProcess = Process;
            if (orderProcess != null)
            {
                orderProcess.PROCESS_STATUS = ProcessStatus.Complete;
                orderProcess.EXECUTE_E_DATE = DateTime.Now;
                // An existing begin date is kept; otherwise it is set to now, the same moment as
                // the end date.
                orderProcess.EXECUTE_B_DATE = orderProcess.EXECUTE_B_DATE != null ? orderProcess.EXECUTE_B_DATE : DateTime.Now;
                OrderProcess.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(Order.SHIPPING_ORDER_ID, OrderProcess.ORDER_OPERATION_FLOW, AllProcess, "OT");
            }

            // Operation runs only after the process row and flow have been updated.
            Operation();
        }
    }
}
