/*
 * Declares members over carton_rule headers and their carton_rule_detail rows: searches and gets
 * return entity types, while create and edit take edit DTOs and return nothing.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 包装建议规则服务
    /// </summary>
    public interface ICartonRuleService
    {
        List<carton_rule> Search(SearchParameters searchParameters);

        List<carton_rule_detail> SearchDetail(SearchParameters searchParameters);

        carton_rule Get(string ruleId);

        List<carton_rule_detail> GetDetails(string ruleId);

        /// <summary>
        /// A detail row is addressed by three values, ruleId, cartonId and a decimal lineId, so all
        /// three must be passed; DeleteDetail takes the same three.
        /// </summary>
        carton_rule_detail GetDetail(string ruleId, string cartonId, decimal lineId);

        void Create(CartonRuleEditDTO rule);

        void Edit(CartonRuleEditDTO rule);

        void Delete(string ruleId);

        /// <summary>
        /// Returns a decimal, the same type as the lineId that addresses detail rows.
        /// </summary>
        decimal CreateDetail(CartonRuleDetailEditDTO ruleDetail);

        void EditDetail(CartonRuleDetailEditDTO ruleDetail);

        void DeleteDetail(string ruleId, string cartonId, decimal lineId);

        void DeleteDetails(string ruleId);

        /// <summary>
        /// Takes a detail edit DTO and a separate contraintId string and returns nothing.
        /// </summary>
        void SetDetailContraintId(CartonRuleDetailEditDTO data, string contraintId);
    }
}
