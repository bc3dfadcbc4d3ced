/*
 * Returns the fixed location stored on the item's replenishment record SkuRep as the target
 * location. It ignores the preview, inventory, options and pack id passed in.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common.SuggestLoc.Constraint;
using System;

namespace SCM.WMS7.Service.Common.SuggestLocProcessor
{
    public class ReplenishmentSuggestLocAssignedProcessor : ReplenishmentSuggestLocProcessorBase
    {
        public ReplenishmentSuggestLocAssignedProcessor(IWmsWorkContext unity) : base(unity)
        {

        }
        public override string CalculatorToLoc(ReplenishmentPreViewDTO preView, ReplenishmentRenturnInv inv, SuggestLocOptions options, string packId = null)
        {
            // Throws when SkuRep.LOC is null or empty, so this method either throws or returns a
            // non-empty location.
            this.CheckHasLoc();
            return this.SkuRep.LOC;
        }

        private void CheckHasLoc()
        {
            if (String.IsNullOrEmpty(this.SkuRep.LOC))
            {
                throw new BusinessException(String.Format(C.R("{0}[{1}][{2}]未维护货位"), C.R("SKU_ID"), this.SkuRep.SKU_ID, C.R("TO_LOC_USAGE")));
            }
        }
    }
}
