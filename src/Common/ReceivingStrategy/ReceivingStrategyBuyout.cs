/*
 * Blocks receiving a buyout SKU when the receiving rule's buyout prompt option matches this
 * validator's PromptOptions. Only the first line of Data is examined. Its owner and SKU are looked
 * up through the cached owner data. A SKU with IS_BUYOUT "Y" fails with code IN000007.
 */
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Common.ConstValue;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Linq;

namespace SCM.WMS7.Service.Common.ReceivingStrategy
{
    public class ReceivingStrategyBuyout : ReceivingStrategyValidation
    {
        private CacheOwnerInfo ownerInfo;

        public ReceivingStrategyBuyout(IWmsWorkContext unity) : base(unity)
        {
            ownerInfo = unity.Resolve<CacheOwnerInfo>();
        }

        public override DTO.Enum.ReceivingStrategy Strategy
        {
            get
            {
                return DTO.Enum.ReceivingStrategy.Buyout;
            }
        }

        public override void Check()
        {
            if (this.Rule != null && this.Rule.BUYOUT_VALIDATION_SC == this.PromptOptions)
            {
                // Data must hold at least one line here, because First throws on an empty
                // sequence.
                var receiptdetail = Data.First();
                if (ownerInfo.GetSku(receiptdetail.SKU_OWNER_ID, receiptdetail.SKU_ID).IS_BUYOUT == "Y")
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("ReceivingStrategy_000001"), "IN000007");
                }
              
            }
        }
    }
}
