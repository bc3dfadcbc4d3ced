/*
 * Declares allocation rule upkeep: create and edit from an edit DTO, and delete, fetch, enable or
 * disable by rule id.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Setting.AllocateRule
{
    /// <summary>
    /// 分配规则接口
    /// </summary>
    public interface IAllocateRuleServiceNew
    {
        void Create(AllocateRuleEditDTO editDTO);

        void Edit(AllocateRuleEditDTO editDTO);

        void Delete(string ruleId);


        allocate_rule Get(string ruleId);


        void Enable(string ruleId);


        void Disable(string ruleId);

    }
}
