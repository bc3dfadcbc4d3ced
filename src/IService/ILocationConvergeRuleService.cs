/*
 * Declares the contract for location converge rules and their detail lines: searching, fetching,
 * creating, editing and deleting both, reading a rule's highest line id, and initialising the
 * service for one rule id.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
namespace SCM.WMS7.Service.IService
{
    public interface ILocationConvergeRuleService
    {
        /// <summary>
        /// 查询提供给LocationConverge集拣、分配、发运、库内
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<location_converge_rule> Search(SearchParameters search);

        List<location_converge_rule_detail> SearchDetail(SearchParameters search);

        location_converge_rule Get(string ruleId);

        void Create(LocationConvergeRuleEditDTO editDto);

        void Edit(LocationConvergeRuleEditDTO editDto);

        location_converge_rule_detail GetDetail(string guid);

        List<location_converge_rule_detail> GetDetails(string ruleId);

        string CreateDetail(LocationConvergeRuleDetailEditDTO editDto);

        void EditDetail(LocationConvergeRuleDetailEditDTO editDto);

        void Delete(string ruleId);

        void DeleteDetail(string guid);

        /// <summary>
        /// Removes all details by rule id, whereas DeleteDetail removes a single line by its guid.
        /// </summary>
        void DeleteDetails(string ruleId);

        decimal GetMaxLineId(string ruleId);

        void Init(string ruleId);
    }
}
