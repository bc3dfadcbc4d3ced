/*
 * Declares read, create, update and delete for sorter_rule headers and their sorter_rule_detail
 * rows, returning entities rather than DTOs.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface ISorterRuleService
    {
        List<sorter_rule> Seach(SearchParameters searchParameters);
        sorter_rule Create(SorterRuleEditDTO editDto);
        sorter_rule Update(SorterRuleEditDTO editDto);
        sorter_rule GetEditByID(string id);
        bool Delete(List<string> ids);

        List<sorter_rule_detail> SeachDetails(SearchParameters searchParameters);
        sorter_rule_detail CreateDetail(SorterRuleDetailEditDTO editDto);
        sorter_rule_detail UpdateDetail(SorterRuleDetailEditDTO editDto);
        /// <summary>
        /// Details are fetched and deleted through SorterRuleDetailEditDTO objects, while headers
        /// use string ids.
        /// </summary>
        sorter_rule_detail GetEditDetailByID(SorterRuleDetailEditDTO editDto);
        bool  DetailDelete(List<SorterRuleDetailEditDTO> deleteList);
    }
}
