/*
 * Suggests the TO_LOC of the newest replenishment created in the last seven days for the same
 * owner and SKU. When the preview carries a TO_LOC_PLACEHOLDER, only replenishments with that
 * placeholder count. Inventory, options and pack are not used.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System;
using System.Linq;

namespace SCM.WMS7.Service.Common.SuggestLocProcessor
{
    public class ReplenishmentSuggestLocLatestProcessor : ReplenishmentSuggestLocProcessorBase
    {
        public ReplenishmentSuggestLocLatestProcessor(IWmsWorkContext unity) : base(unity)
        {

        }

        public override string CalculatorToLoc(ReplenishmentPreViewDTO preView, ReplenishmentRenturnInv inv, SuggestLocOptions options, string packId = null)
        {
            // The window starts at local midnight seven days back, so it covers the seven earlier
            // days plus today so far.
            var startDate = DateTime.Now.Date.AddDays(-7);
            var q = repo.GetQueryableByQuery<replenishment>(n => n.CREATED_DATE >= startDate && n.OWNER_ID == this.SkuRep.OWNER_ID && n.SKU_ID == this.SkuRep.SKU_ID, false);
            if (!string.IsNullOrEmpty(preView.TO_LOC_PLACEHOLDER))
            {
                q = q.Where(n => n.TO_LOC_PLACEHOLDER == preView.TO_LOC_PLACEHOLDER);
            }

            // FirstOrDefault yields null when no record matches, so the caller gets no suggestion
            // from this step.
            return q.OrderByDescending(n => n.CREATED_DATE).Select(n => n.TO_LOC).FirstOrDefault();
        }
    }
}
