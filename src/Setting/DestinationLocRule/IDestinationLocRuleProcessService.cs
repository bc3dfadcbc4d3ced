/*
 * Manages destination location rules at three levels: rules by rule id, details by guid, and sorts
 * by rule id plus a decimal line id. Init takes a rule id and MaxLineId exposes a decimal line
 * number. Sort rows are written as a list per rule and line through CreateDetailSort and removed
 * per rule and line by DeleteDetailSort, with no edit method for a single sort.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
namespace SCM.WMS7.Service.Setting.DestinationLocRule
{
    public interface IDestinationLocRuleProcessService
    {
        decimal MaxLineId { get; }

        void Init(string ruleId);

        List<destination_loc_rule> Search(SearchParameters searchParameters);

        List<destination_loc_rule_detail> SearchDetails(SearchParameters searchParameters);

        List<destination_loc_rule_sort> SearchDetailSorts(SearchParameters searchParameters);

        destination_loc_rule Get(string ruleId);

        destination_loc_rule_detail GetDetail(string guid);

        List<destination_loc_rule_detail> GetDetails(string ruleId);

        List<destination_loc_rule_sort> GetDetailSorts(string ruleId, decimal lineId);

        string Create(DestinationLocRuleEditDTO entity);

        void Edit(DestinationLocRuleEditDTO entity);

        void Delete(string ruleId);

        string CreateDetail(DestinationLocRuleDetailEditDTO detailEntity);

        void EditDetail(DestinationLocRuleDetailEditDTO detailEntity);

        void DeleteDetail(string ruleId, string guid);

        void CreateDetailSort(string ruleId, decimal lineId, List<DestinationLocRuleSortEditDTO> detailSortEntitys);

        void DeleteDetailSort(string ruleId, decimal lineId);

        /// <summary>
        /// isActive is a string here, not a bool.
        /// </summary>
        void UpdateRuleDetailEnableTag(string guid,string isActive);
    }
}
