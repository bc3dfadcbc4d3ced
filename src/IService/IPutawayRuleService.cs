/*
 * Declares the contract for putaway rules, their detail rows and their parameter detail rows,
 * along with searches over order, receiving and SKU filter views. Searches take SearchParameters
 * and return query DTOs, reads return edit DTOs, and saves take edit DTOs.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IPutawayRuleService
    {
        /// <summary>
        /// Keys arrive as a list of object arrays, and the outcome comes back as a string rather
        /// than the bool that DeletePutawayDetail returns.
        /// </summary>
        string DeletePutawayRuleById(List<object[]> PutawayRuleIDs);

        bool DeletePutawayDetail(List<PutawayRuleDetailQueryDTO> putawayRuleDetailQueryList);

        PutawayRuleEditDTO GetPutawayRuleEditDTOById(string PutawayRuleId);

        /// <summary>
        /// Parameter detail rows are looked up with a query DTO, not an id string, so that DTO
        /// carries the key.
        /// </summary>
        PutawayRuleParasDetailEditDTO GetPutawayRuleParasDetailEditDTOById(PutawayRuleParasDetailQueryDTO putawayRuleParasDetailQueryDTO);

        List<PutawayRuleQueryDTO> GetPutawayRuleQueryDTOByParam(SearchParameters seachParameters);

        bool SavePutawayRule(PutawayRuleEditDTO PutawayRuleDto);

        /// <summary>
        /// Unlike the other saves, which return a bool, this reports a list of SyncResult entries.
        /// </summary>
        List<SyncResult> SavePutawayRuleDetail(PutawayRuleDetailEditDTO putawayRuleDetailEditDTO);

        bool SavePutawayRuleParasDetail(PutawayRuleParasDetailEditDTO putawayRuleParasDetailEditDTO);

        List<PutawayRuleDetailQueryDTO> GetPutawayRuleDetailQueryDTOByParam(SearchParameters args);

        PutawayRuleDetailEditDTO GetPutawayRuleDetailEditDTOById(PutawayRuleDetailQueryDTO putawayRuleDetailQueryDTO);

        List<PutawayRuleParasDetailQueryDTO> GetPutawayRuleParasDetailQueryDTOParam(SearchParameters args);

        List<PutawayRuleOrderFilterQueryDTO> GetPutawayRuleOrderFilterQueryDTOByParam(SearchParameters seachParameters);

        List<PutawayRuleReceivingFilterQueryDTO> GetPutawayRuleReceivingFilterQueryDTOByParam(SearchParameters seachParameters);

        List<PutawayRuleSkuFilterQueryDTO> GetPutawayRuleSkuFilterQueryDTOByParam(SearchParameters seachParameters);
    }
}
