/*
 * Shared base for replenishment location processors. It stores the work context and resolves a
 * repository from it once at construction. It also holds the replenishment setting passed to Init,
 * which subclasses read through SkuRep inside CalculatorToLoc.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.SuggestLocProcessor
{
    public abstract class ReplenishmentSuggestLocProcessorBase : IReplenishmentSuggestLocProcessor
    {
        protected IWmsWorkContext unity;
        protected CrudRepositoryBase repo;

        protected ReplenishmentSuggestLocProcessorBase(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
        }

        private sku_replenishment skuRep;

        protected sku_replenishment SkuRep { get { return this.skuRep; } }

        /// <summary>
        /// Must be called before CalculatorToLoc; otherwise SkuRep is null and subclasses
        /// dereference it.
        /// </summary>
        public void Init(sku_replenishment skuRep) {
            this.skuRep = skuRep;
        }

        public abstract string CalculatorToLoc(ReplenishmentPreViewDTO preView, ReplenishmentRenturnInv inv, SuggestLocOptions options, string packId = null);
    }
}
