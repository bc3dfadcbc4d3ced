using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 中箱规则服务接口
    /// </summary>
    public interface ICartonRuleService
    {

        /// <summary>
        /// Returns entity rows rather than DTOs, unlike Get and GetDetails, which use rule ids.
        /// </summary>
        List<carton_rule> Search(SearchParameters searchParameters);

        List<carton_rule_detail> SearchDetail(SearchParameters searchParameters);
        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="ruleId">规则标识</param>
        /// <returns></returns>
        carton_rule Get(string ruleId);

        /// <summary>
        /// 获取规则明细
        /// </summary>
        /// <param name="ruleId">规则标识</param>
        /// <returns></returns>
        List<carton_rule_detail> GetDetails(string ruleId);

        /// <summary>
        /// A detail line is identified by rule, carton and a decimal line id together; all three
        /// are needed.
        /// </summary>
        carton_rule_detail GetDetail(string ruleId, string cartonId, decimal lineId);

        /// <summary>
        /// 创建规则
        /// </summary>
        /// <param name="rule">规则</param>
        void Create(CartonRuleEditDTO rule);

        /// <summary>
        /// 编辑规则
        /// </summary>
        /// <param name="rule">规则</param>
        void Edit(CartonRuleEditDTO rule);

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="ruleId">规则标识</param>
        void Delete(string ruleId);

        /// <summary>
        /// 创建明细
        /// </summary>
        /// <param name="ruleDetail">规则</param>
        decimal CreateDetail(CartonRuleDetailEditDTO ruleDetail);

        /// <summary>
        /// 编辑
        /// </summary>
        /// <param name="ruleDetail">规则</param>
        void EditDetail(CartonRuleDetailEditDTO ruleDetail);

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="ruleId">规则标识</param>
        /// <param name="cartonId">中箱标识</param>
        /// <param name="lineId">行标识</param>
        void DeleteDetail(string ruleId, string cartonId, decimal lineId);

        /// <summary>
        /// 清空规则明细
        /// </summary>
        /// <param name="ruleId">规则标识</param>
        void DeleteDetails(string ruleId);

        /// <summary>
        /// Binds a constraint id to a detail DTO; it returns nothing, so the DTO passed in is what
        /// carries the result.
        /// </summary>
        void SetDetailContraintId(CartonRuleDetailEditDTO data,string contraintId);

    }
}
