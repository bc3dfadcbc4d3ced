/*
 * Rotation rule service: Create and Edit the rule, add details with CreateDetail or
 * OnlyCreateDetail, while DeleteDetail and GetDetails take a whole rule id rather than one detail.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
namespace SCM.WMS7.Service.Setting.RotationRule
{
    /// <summary>
    /// 轮询规则
    /// </summary>
    public interface IRotationRuleServiceNew
    {
        void Create(RotationRuleEditDTO editDTO);

        void Edit(RotationRuleEditDTO editDTO);

        void CreateDetail(RotationRuleDetailEditDTO editDTO);

        void DeleteDetail(string ruleId);

        void OnlyCreateDetail(RotationRuleDetailEditDTO editDTO);

        List<rotation_rule_detail> GetDetails(string ruleId);
    }
}
