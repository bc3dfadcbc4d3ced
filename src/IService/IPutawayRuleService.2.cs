/*
 * Declares the putaway rule service: rule headers, their detail lines and parameter details, plus
 * order, receiving and SKU filter lists, all searched through SearchParameters, with edit DTOs for
 * headers, details and parameter details.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Collections.Generic;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.IService
{
    public interface IPutawayRuleService
    {
        /// <summary>
        /// Rule keys arrive as object arrays, one per rule, and the result is a string, unlike the
        /// bool returned by DeletePutawayDetail.
        /// </summary>
        string DeletePutawayRuleById(List<object[]> PutawayRuleIDs);
        bool DeletePutawayDetail(List<PutawayRuleDetailQueryDTO> putawayRuleDetailQueryList);
        PutawayRuleEditDTO GetPutawayRuleEditDTOById(string PutawayRuleId);
        PutawayRuleParasDetailEditDTO GetPutawayRuleParasDetailEditDTOById(PutawayRuleParasDetailQueryDTO putawayRuleParasDetailQueryDTO);
        List<PutawayRuleQueryDTO> GetPutawayRuleQueryDTOByParam(SearchParameters seachParameters);
        bool SavePutawayRule(PutawayRuleEditDTO PutawayRuleDto);
        /// <summary>
        /// Returns a SyncResult list, giving callers an outcome per item, where the header and
        /// parameter-detail saves return one bool.
        /// </summary>
        List<SyncResult> SavePutawayRuleDetail(PutawayRuleDetailEditDTO putawayRuleDetailEditDTO);
        bool SavePutawayRuleParasDetail(PutawayRuleParasDetailEditDTO putawayRuleParasDetailEditDTO);

        List<PutawayRuleDetailQueryDTO> GetPutawayRuleDetailQueryDTOByParam(SearchParameters args);
        /// <summary>
        /// Detail edit DTOs are looked up by a query DTO row rather than by a string id.
        /// </summary>
        PutawayRuleDetailEditDTO GetPutawayRuleDetailEditDTOById(PutawayRuleDetailQueryDTO putawayRuleDetailQueryDTO);
        List<PutawayRuleParasDetailQueryDTO> GetPutawayRuleParasDetailQueryDTOParam(SearchParameters args);
        List<PutawayRuleOrderFilterQueryDTO> GetPutawayRuleOrderFilterQueryDTOByParam(SearchParameters seachParameters);
        List<PutawayRuleReceivingFilterQueryDTO> GetPutawayRuleReceivingFilterQueryDTOByParam(SearchParameters seachParameters);
        List<PutawayRuleSkuFilterQueryDTO> GetPutawayRuleSkuFilterQueryDTOByParam(SearchParameters seachParameters);
    }
}
