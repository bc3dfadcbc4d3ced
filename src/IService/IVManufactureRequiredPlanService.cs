/*
 * Declares one search operation that turns dynamic search parameters into query rows carrying a
 * total plan quantity.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IVManufactureRequiredPlanService
    {
        List<VManufactureRequiredPlanWithTotalPlanQtyQueryDTO> SearchWithTotalPlanQty(SearchParameters searchParameters);
    }
}
