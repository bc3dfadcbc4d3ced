/*
 * Allocation rule maintenance: Create and Edit take an AllocateRuleEditDTO, while Delete, Get,
 * Enable and Disable work by rule id, with Get returning the allocate_rule entity.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Setting.AllocateRule
{
    /// <summary>
    /// 分配规则接口
    /// 分配规则是独立于分配流程，流程是由分配规则分解得到，流程是按整个流程执行直到完毕（执行涉及条件休眠和唤醒机制），处理过程存在中间数据，该中间数据对于流程是存在的，
    /// 中间数据对象是线程安全的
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
