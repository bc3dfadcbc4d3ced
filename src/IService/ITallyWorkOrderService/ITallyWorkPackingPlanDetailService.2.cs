/*
 * Create, search and delete for tally_packing_plan_detail rows, plus SetParam taking one model.
 * Delete is overloaded: a list of guids returns a SyncResult list, and a single guid returns
 * nothing.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Collections.Generic;
using SCM.WMS7.Service.Core.Common;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.IService.ITallyWorkOrderService
{
    public interface ITallyWorkPackingPlanDetailService
    {

        string Create(TallyPackingPlanDetailEditDTO editDto);
               
            List<tally_packing_plan_detail> Serach(SearchParameters seachParameters);

        List<SyncResult> Delete(List<string> guids);
        void Delete(string guid);


        void SetParam(tally_packing_plan_detail model);
    }
}
