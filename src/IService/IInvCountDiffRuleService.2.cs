/*
 * Declares maintenance of count difference rules: lookup, search, save and delete, with save and
 * delete reporting their outcome as a bool.
 */
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using System.Collections.Generic;
using System.ServiceModel;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.IService
{

    public interface IInvCountDiffRuleService
    {
        /// <summary>
        /// Keys come as object arrays, one array per rule to delete.
        /// </summary>
        bool DeleteInvCountDiffRuleById(List<object[]> InvCountDiffRuleIDs);

        InvCountDiffRuleEditDTO GetInvCountDiffRuleEditDTOById(string InvCountDiffRuleId);

        List<InvCountDiffRuleQueryDTO> GetInvCountDiffRuleQueryDTOByParam(SearchParameters seachParameters);

        bool SaveInvCountDiffRule(InvCountDiffRuleEditDTO InvCountDiffRuleDto);
    } }
