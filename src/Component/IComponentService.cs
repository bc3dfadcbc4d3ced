/*
 * Manages one component. Init takes its rule, and Create takes a ComponentDTO. Delete and
 * GetComponent take no id, so they rely on state set earlier.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Api.Component;

namespace SCM.WMS7.Service.Component
{
    public interface IComponentService 
    {
        /// <summary>
        /// 创建时传入，构造的组件，不然会出现问题
        /// </summary>
        /// <param name="componentRule"></param>
        void Init(ComponentRuleDTO componentRule);
        void Create(ComponentDTO component);
        void Delete();
        public ComponentDTO GetComponent();
    }
}
