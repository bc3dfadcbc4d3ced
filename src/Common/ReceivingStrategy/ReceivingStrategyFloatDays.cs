using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.REntity;
using SCM.WMS7.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inbound;
using System;

namespace SCM.WMS7.Service.Common.ReceivingStrategy
{
    public partial class ReceivingStrategyFloatDays : ReceivingStrategyValidation
    {
        private InboundFunction _inboundfunction;
        private CrudRepositoryBase crudRepository;

        public ReceivingStrategyFloatDays(IWmsWorkContext unity) : base(unity)
        {
            _inboundfunction = unity.Resolve<InboundFunction>();
            crudRepository = unity.Resolve<CrudRepositoryBase>();
        }
        protected QueryModel invFilter;

        protected vinventory_std maxProuctDateInventory;

        public override DTO.Enum.ReceivingStrategy Strategy
        {
            get
            {
                return DTO.Enum.ReceivingStrategy.ExpireDateFloatDays;
            }
        }
        protected virtual string GetValidationType()
        {
            return this.Strategy.ToString();
        }
        public override void Check()
        {
            // Runs only when the rule enables float days and the SKU rule has a positive inventory
            // check day count.
            if (this.Rule != null && this.Rule.IS_EXPIRE_DATE_FLOAT_DAYS == "Y" && (SkuRule.INVENTORY_CHECK_DAYS > 0M))
            {
                // No approaching-expiry setting means nothing to check.
                if (string.IsNullOrEmpty(this.Rule.APPROACHING_EXPIRE_SC))
                {
                    return;
                }

                // Each row is checked on its own only when the approaching-expiry setting equals
                // the prompt option.
                if (this.Rule.APPROACHING_EXPIRE_SC == this.PromptOptions)
                {
                    foreach (var item in Data)
                    {
                        this.InternalCheck(item);
                    }
                }
            }
        }
    }
}
