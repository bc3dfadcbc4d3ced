/*
 * Checks the shelf life of each receiving record through InboundFunction.ShelfLifeValidate and
 * turns the first non-empty message into a BusinessException with code "IN000003". The check is
 * skipped when a receiving parameter asks to skip it. Otherwise it runs when there is no rule, or
 * when the rule enables shelf-life validation and its approaching-expire setting is empty or
 * equals the prompt option.
 */
using Autofac;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inbound;
using System;


namespace SCM.WMS7.Service.Common.ReceivingStrategy
{
    /// <summary>
    /// 效期校验
    /// </summary>
    public class ReceivingStrategyShelfLife : ReceivingStrategyValidation
    {
        InboundFunction _inboundfunction;

        public ReceivingStrategyShelfLife(IWmsWorkContext unity) : base(unity)
        {
            _inboundfunction = unity.Resolve<InboundFunction>();
        }

        public override SCM.WMS7.DTO.Enum.ReceivingStrategy Strategy => SCM.WMS7.DTO.Enum.ReceivingStrategy.ShelfLifeCheck;
        public override void Check()
        {
            // When a receiving parameter is supplied and IsSkipShelfCheck is true, the method
            // stops here and no record is checked.
            if (receivingPara != null && receivingPara.IsSkipShelfCheck)
            {
                return;
            }
            // With no rule every record is checked. With a rule, IS_VALIDATION_SHELF_LIFE must be
            // "Y" and APPROACHING_EXPIRE_SC must be empty or match PromptOptions, or nothing is
            // checked.
            if (Rule == null || (Rule.IS_VALIDATION_SHELF_LIFE == "Y" && (string.IsNullOrEmpty(Rule.APPROACHING_EXPIRE_SC) || Rule.APPROACHING_EXPIRE_SC == PromptOptions)))
            {
                //逐条校验收货记录的效期
                foreach (receipt_detail_history rh in Data)
                {
                    string mes = _inboundfunction.ShelfLifeValidate(Unity, Sku, rh);
                    if (!string.IsNullOrEmpty(mes))
                    {
                        // ReceivingStrategyValidityShelfLife catches this exception and rethrows
                        // it with its code changed to "IN000002".
                        throw new BusinessException(mes, "IN000003");
                    }
                }
            }

        }
    }
}
