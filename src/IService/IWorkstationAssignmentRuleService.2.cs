/*
 * Declares workstation assignment rules, their detail lines keyed by rule id and a decimal line
 * id, and sort strategies for each detail. MaxLineId is a property, and Init takes a rule id.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IWorkstationAssignmentRuleService
    {
        /// <summary>
        /// The property takes no rule id, so it reports on whatever rule the instance holds.
        /// </summary>
        decimal MaxLineId { get; }
        List<workstation_assignment_rule> Search(SearchParameters searchParameters);
        List<workstation_assignment_rule_detail> SearchDetail(SearchParameters searchParameters);
        workstation_assignment_rule Get(string id);
        List<workstation_assignment_rule_detail> GetDetails(string id);
        workstation_assignment_rule_detail GetDetail(string id, decimal lineId);
        void Create(WorkstationAssignmentRuleEditDTO entity);
        void Edit(WorkstationAssignmentRuleEditDTO entity);
        void Delete(string id);
        /// <summary>
        /// Returns a decimal, unlike the void Create and EditDetail members.
        /// </summary>
        decimal CreateDetail(WorkstationAssignmentRuleDetailEditDTO detailEntity);
        void EditDetail(WorkstationAssignmentRuleDetailEditDTO detailEntity);
        /// <summary>
        /// Removes details by rule id alone, whereas DeleteDetail names one detail by rule id and
        /// line id.
        /// </summary>
        void DeleteDetails(string id);
        void DeleteDetail(string id, decimal lineId);
        /// <summary>
        /// 生成排序策略
        /// </summary>
        /// <param name="data"></param>
        List<WorkstationAssignmentRuleSortEditDTO> GenerateDetailSort(WorkstationAssignmentRuleDetailEditDTO data);
        /// <summary>
        /// 创建排序策略
        /// </summary>
        /// <param name="data"></param>
        void CreateDetailSort(WorkstationAssignmentRuleSortEditDTO data);
        /// <summary>
        ///删除排序策略
        /// </summary>
        /// <param name="guId"></param>
        void DeleteSort(string guId);
        /// <summary>
        /// Sorts are read by rule id and line id, but DeleteSort removes one by guid.
        /// </summary>
        List<workstation_assignment_rule_sort> GetDetailSort(string id, decimal lineId);
        /// <summary>
        /// Takes a taskSchedulerRuleId with a line id and returns a detail edit DTO.
        /// </summary>
        WorkstationAssignmentRuleDetailEditDTO DetailSortConvertField(string taskSchedulerRuleId, decimal lineId);

        void Init(string ruleId);

    }
}
