/*
 * Declares rotation rule upkeep: create and edit rules, create details, delete details by rule id,
 * and read the details of a rule.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Setting.RotationRule
{
    public interface IRotationRuleServiceNew
    {
        void Create(RotationRuleEditDTO editDTO);
        void Edit(RotationRuleEditDTO editDTO);

        void CreateDetail(RotationRuleDetailEditDTO editDTO);
        void DeleteDetail(string ruleId);

        void OnlyCreateDetail(RotationRuleDetailEditDTO editDTO);

        //获取关联的旋转规则范围
        List<rotation_rule_detail> GetDetails(string ruleId);
    }
}
