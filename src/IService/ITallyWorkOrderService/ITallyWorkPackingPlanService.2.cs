/*
 * Create, save, batch create, search and delete for tally_work_packing_plan rows, plus a case type
 * check and a sequence lookup. SetParam is overloaded, once with a model and once with two flags.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Collections.Generic;
using SCM.WMS7.Service.Core.Common;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.IService.ITallyWorkOrderService
{
    public interface ITallyWorkPackingPlanService
    {

        string Create(TallyWorkPackingPlanEditDTO editDto);

        /// <summary>
        /// Plans and their detail DTOs come as two separate lists; isAllMak is true when omitted.
        /// </summary>
        void BatchCreate(List<TallyWorkPackingPlanEditDTO> editDtos, List<TallyPackingPlanDetailEditDTO> datas, bool isAllMak = true);

        string Save(TallyWorkPackingPlanEditDTO editDto);

           

            List<tally_work_packing_plan> Serach(SearchParameters seachParameters);

        List<SyncResult> Delete(List<string> guids);
        void Delete(string guid);

        void SetParam(tally_work_packing_plan model);

        /// <summary>
        /// ischeckparentcase is true when omitted. GetMaxSeq below returns an int for a parent id,
        /// case type, create model and work order id together.
        /// </summary>
        void CheckCaseType(string parentId, string caseType, bool ischeckparentcase = true);

        int GetMaxSeq(string parentId, string caseType, string createModel, string workOrderId);

        void SetParam(bool isNoCheckType, bool isNoGetModel);
    } 

}
