/*
 * Declares one search over manufacture required plans that returns rows carrying a total plan
 * quantity.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IVManufactureRequiredPlanService
    {
        List<VManufactureRequiredPlanWithTotalPlanQtyQueryDTO> SearchWithTotalPlanQty(SearchParameters searchParameters);
    }
}
