/*
 * Declares create, search, delete and parameter-setting operations for tally packing-plan detail
 * rows.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService.ITallyWorkOrderService
{
    public interface ITallyWorkPackingPlanDetailService
    {
        string Create(TallyPackingPlanDetailEditDTO editDto);
        List<tally_packing_plan_detail> Serach(SearchParameters seachParameters);
        /// <summary>
        /// The list overload returns a SyncResult per outcome, so a batch can report results item
        /// by item; the single-guid overload returns nothing.
        /// </summary>
        List<SyncResult> Delete(List<string> guids);
        void Delete(string guid);
        void SetParam(tally_packing_plan_detail model);
    }
}
