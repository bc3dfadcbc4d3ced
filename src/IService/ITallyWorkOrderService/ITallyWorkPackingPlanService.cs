/*
 * Declares create, batch create, save, search and delete operations for tally work packing plans,
 * along with case-type checks and sequence numbering.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService.ITallyWorkOrderService
{
    public interface ITallyWorkPackingPlanService
    {
        string Create(TallyWorkPackingPlanEditDTO editDto);
        /// <summary>
        /// Takes plan headers and detail rows together; isAllMak defaults to true when omitted.
        /// </summary>
        void BatchCreate(List<TallyWorkPackingPlanEditDTO> editDtos, List<TallyPackingPlanDetailEditDTO> datas, bool isAllMak = true);
        string Save(TallyWorkPackingPlanEditDTO editDto);
        List<tally_work_packing_plan> Serach(SearchParameters seachParameters);
        List<SyncResult> Delete(List<string> guids);
        void Delete(string guid);
        void SetParam(tally_work_packing_plan model);
        /// <summary>
        /// ischeckparentcase defaults to true, so the parent case is part of the check unless a
        /// caller passes false.
        /// </summary>
        void CheckCaseType(string parentId, string caseType, bool ischeckparentcase = true);
        /// <summary>
        /// Computes an int sequence from the parent id, case type, create model and work order id.
        /// </summary>
        int GetMaxSeq(string parentId, string caseType, string createModel, string workOrderId);
        void SetParam(bool isNoCheckType, bool isNoGetModel);
    }
}
