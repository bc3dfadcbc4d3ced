/*
 * Loads and caches data for one allocation rule id at a time: the allocate_rule row, its
 * component_relation of the allocation rule type, and the ComponentRelationDTO parsed from that
 * relation's RELATION JSON. Register sets the id and clears all three cached values whenever the
 * id changes. Get, GetRelation and GetFlow query or parse only while their cached value is null.
 * GetFlow is built on GetRelation. GetComponentCode is separate: it reads an allocate_component by
 * id on every call.
 */
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum.Component;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    /// <summary>
    /// 分配规则关联数据
    /// </summary>
    public class AllocateRuleRelatedData : IAllocateRuleRelatedData
    {
        /// <summary>
        /// 仓储
        /// </summary>
        protected CrudRepositoryBase repo;

        public AllocateRuleRelatedData(IWmsWorkContext unity)
        {
            // The repository is resolved once from the work context and shared with subclasses
            // through the protected field.
            this.repo = unity.Resolve<CrudRepositoryBase>();
        }

        /// <summary>
        /// 规则
        /// </summary>
        private allocate_rule rule;

        /// <summary>
        /// 配装关系
        /// </summary>
        private component_relation relation;

        /// <summary>
        /// 配装关系对象
        /// </summary>
        private SCM.WMS7.DTO.Api.Component.ComponentRelationDTO relationDTO;

        /// <summary>
        /// Gets the rule id.
        /// </summary>
        public string RuleId { get; private set; }

        /// <summary>
        /// A rule counts as registered only for a non-null, non-empty id. Until then the getters
        /// return their cached value or null without querying.
        /// </summary>
        protected bool IsRegistered => !string.IsNullOrEmpty(this.RuleId);

        /// <summary>
        /// 注册
        /// </summary>
        /// <param name="ruleId">规则主键</param>
        public void Register(string ruleId)
        {
            // Registering the same non-empty id again keeps the cached values, so Register("R1")
            // twice still loads the rule once. A null or empty id always resets, which leaves
            // every getter returning null.
            if (string.IsNullOrEmpty(ruleId) || ruleId != this.RuleId)
            {
                this.RuleId = ruleId;
                this.Reset();
            }
        }

        /// <summary>
        /// 重置
        /// </summary>
        private void Reset()
        {
            this.rule = null;
            this.relation = null;
            this.relationDTO = null;
        }

        /// <summary>
        /// 获取
        /// </summary>
        /// <returns>分配规则</returns>
        public allocate_rule Get()
        {
            if (this.rule != null)
            {
                return this.rule;
            }

            if (this.IsRegistered)
            {
                // If no row matches, rule stays null and the next call queries again.
                this.rule = this.repo.Get<allocate_rule>(x => x.ALLOCATE_RULE_ID == this.RuleId, false);
            }

            return this.rule;
        }

        /// <summary>
        /// 获取配装关系信息
        /// </summary>
        /// <returns>配装规则</returns>
        public virtual component_relation GetRelation()
        {
            if (this.relation != null)
            {
                return this.relation;
            }

            if (this.IsRegistered)
            {
                // The relation must belong to this rule id and carry the allocation rule type
                // code, so a relation stored under another rule type is never returned here.
                string ruleType = ComponentRuleType.Allocation.OrdinalCode();
                this.relation = this.repo.Get<component_relation>(x => x.RULE_ID == this.RuleId && x.RULE_TYPE == ruleType, false);
            }

            return this.relation;
        }

        /// <summary>
        /// 获取配装关系信息
        /// </summary>
        /// <returns>配装规则</returns>
        public virtual SCM.WMS7.DTO.Api.Component.ComponentRelationDTO GetFlow()
        {
            if (this.relationDTO == null)
            {
                // This requires a registered id whose relation row exists, because the RELATION
                // text of GetRelation's result is read directly.
                this.relationDTO = JsonConvert.DeserializeObject<SCM.WMS7.DTO.Api.Component.ComponentRelationDTO>(this.GetRelation().RELATION);
            }

            return this.relationDTO;
        }

        /// <summary>
        /// 获取组件编码
        /// </summary>
        /// <returns>组件编码</returns>
        /// <param name="id">id</param>
        public string GetComponentCode(string id)
        {
            // This is not cached. When no component has this id, the id itself is returned as the
            // code.
            var component = this.repo.GetByID<allocate_component>(id);
            if (component != null)
            {
                return component.COMPONENT_CODE;
            }

            return id;
        }
    }
}
