/*
 * Declares inventory count difference rules: search, load for editing, save and delete. The delete
 * and save calls report their outcome only as a bool.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    public interface IInvCountDiffRuleService
    {
        /// <summary>
        /// Each rule key is given as an object array, and a list of them is deleted in one call. A
        /// single bool is returned, so outcomes per rule are not reported.
        /// </summary>
        bool DeleteInvCountDiffRuleById(List<object[]> InvCountDiffRuleIDs);

        /// <summary>
        /// Returns the edit DTO that SaveInvCountDiffRule later takes back.
        /// </summary>
        SCM.WMS7.DTO.Edit.InvCountDiffRuleEditDTO GetInvCountDiffRuleEditDTOById(string InvCountDiffRuleId);

        /// <summary>
        /// 获取差异规则列表
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<InvCountDiffRuleQueryDTO> GetInvCountDiffRuleQueryDTOByParam(SearchParameters seachParameters);

        /// <summary>
        /// 审核提交
        /// </summary>
        /// <param name="InvCountDiffRuleDto"></param>
        /// <returns></returns>
        bool SaveInvCountDiffRule(SCM.WMS7.DTO.Edit.InvCountDiffRuleEditDTO InvCountDiffRuleDto);
    }
}
