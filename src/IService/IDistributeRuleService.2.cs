/*
 * Declares create, read, update, delete and search operations for distribute rules, their detail
 * and their relations, keyed by a string rule id. Two search methods take SearchParameters: one
 * returns query DTOs, and the other returns distribute_rule entity rows directly.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using Models = SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    public interface IDistributeRuleService
    {
        /// <summary>
        /// Deletes several rules in one call and reports the result as a single string.
        /// </summary>
        string DeleteDistributeRuleById(List<string> DistributeRuleIDs);
        DistributeRuleEditDTO GetDistributeRuleEditDTOById(string DistributeRuleId);

        DistributeRuleDetailEditDTO GetDistributeRuleDetailEditDTOById(string distributeRuleId);

        List<DistributeRuleRelationEditDTO> GetDistributeRuleRelationEditDTOList(string distributeRuleId);
        List<DistributeRuleQueryDTO> GetDistributeRuleQueryDTOByParam(SearchParameters seachParameters);

        bool AddDistributeRule(DistributeRuleEditDTO DistributeRuleDto);

        bool UpdateDistributeRule(DistributeRuleEditDTO rule);
        List<Models.distribute_rule> Search(SearchParameters searchParameters);
    }
}
