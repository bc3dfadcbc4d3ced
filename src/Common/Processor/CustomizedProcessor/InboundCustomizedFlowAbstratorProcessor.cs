/*
 * Base class for inbound customized flow steps. The factory sets only a seed, an Id plus a step
 * description, through the Customized setter. The first read of Customized loads the owner receipt
 * setting whose CHECK_FUNCTION equals that Id and caches the full options. Step,
 * partial-completion support and Description all come from those options. The order info and UDF
 * updates are deliberately empty.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.ExpressionEx;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System;

namespace SCM.WMS7.Service.Common.Processor.CustomizedProcessor
{
    public abstract class InboundCustomizedFlowAbstratorProcessor : InboundFlowAbstratorProcessor, ICustomizedProcessor
    {
        private CustomizedOptional randamCustomized;
        private CustomizedOptional customized;

        public InboundCustomizedFlowAbstratorProcessor(IWmsWorkContext unity) : base(unity)
        {
        }

        public CustomizedOptional Customized
        {
            get
            {
                if (customized == null)
                {
                    // A matching setting must exist; the response is dereferenced without a null
                    // check.
                    var response = ownerData.GetOwnerRpSettingUdf(OrderProcess.ORPS_GUID, n => n.CHECK_FUNCTION == randamCustomized.Id);
                    customized = new CustomizedOptional
                    {
                        Id = randamCustomized.Id,
                        StepCode = Convert.ToInt32(Convert.ToDecimal(response.EXECUTE_STEP_CODE)),
                        StepDescr = randamCustomized.StepDescr,
                        PartStatus = response.PART_STATUS,
                        CompleteStatus = response.COMPLETE_STATUS,
                    };
                }

                return customized;
            }
            set
            {
                // Setting only replaces the seed; once the full options are cached, a later seed
                // has no effect.
                randamCustomized = value;
            }
        }

        public override int Step => Customized.StepCode;
        protected override bool IsLastFlowCanPart => Customized.HasPartStaus;
        public override string Description => Customized.StepDescr;
        protected override void UpdateOrderInfo()
        {
        }

        protected override void UpdateOrderUdf()
        {
        }
    }
}
