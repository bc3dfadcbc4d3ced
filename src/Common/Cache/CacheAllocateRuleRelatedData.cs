/*
 * Extends the single-rule loader with dictionaries keyed by rule id, so cached values outlive
 * Register switching between rules. Fill preloads rule rows and allocation-type relations in bulk
 * for ids not yet cached, and it parses each relation's JSON flow right away. The GetFlow override
 * serves the flow for the registered id from its dictionary. On a miss it falls back to the base
 * class's lazy load and keeps the result. Because these dictionaries are never cleared, a flow
 * cached for an id stays in use after re-registering that id.
 */
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Enum.Component;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    /// <summary>
    /// 缓存分配规则关联数据
    /// </summary>
    public class CacheAllocateRuleRelatedData : AllocateRuleRelatedData
    {
        /// <summary>
        /// 规则
        /// </summary>
        private Dictionary<string, allocate_rule> rules;

        /// <summary>
        /// 配装关系
        /// </summary>
        private Dictionary<string, component_relation> relations;

        /// <summary>
        /// 配装关系对象
        /// </summary>
        private Dictionary<string, SCM.WMS7.DTO.Api.Component.ComponentRelationDTO> relationsDTO;

        /// <summary>
        /// The dictionaries start empty rather than null, so Fill and GetFlow can use them without
        /// null checks.
        /// </summary>
        public CacheAllocateRuleRelatedData(IWmsWorkContext unity) : base(unity)
        {
            this.rules = new Dictionary<string, allocate_rule>();
            this.relations = new Dictionary<string, component_relation>();
            this.relationsDTO = new Dictionary<string, SCM.WMS7.DTO.Api.Component.ComponentRelationDTO>();
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="ruleIds">规则主键集合</param>
        /// <param name="rules">规则集合，不为NULL时加载未缓存的规则信息</param>
        /// <param name="relations">配装关系集合，不为NULL时加载未缓存的配装关系信息</param>
        public void Fill(List<string> ruleIds, List<allocate_rule> rules = null, List<component_relation> relations = null)
        {
            // A null or empty id list loads nothing.
            if (ruleIds == null || ruleIds.Count == 0)
            {
                return;
            }

            // The rules argument only acts as a switch for loading rule rows; its contents are not
            // read.
            if (rules != null)
            {
                var allocateRuleIds = this.rules.Keys.ToList();
                // Only ids not already cached are queried. For example, with R1 cached and ruleIds
                // [R1, R2], only R2 is fetched.
                var newRuleIds = ruleIds.Where(w => !allocateRuleIds.Contains(w)).ToList();

                // 这里绕开UW，否则UW变更，会导致工作单元发生Insert
                foreach (var d in this.repo.GetByQuery<allocate_rule>(a => newRuleIds.Contains(a.ALLOCATE_RULE_ID), true))
                {
                    // Add throws if the query returns two rows with the same ALLOCATE_RULE_ID, or
                    // a row whose id is already a key.
                    this.rules.Add(d.ALLOCATE_RULE_ID, d);
                }

                // This rebuilds the list from the cache in ruleIds order and skips ids that have
                // no row.
                rules = ruleIds.Where(w => this.rules.ContainsKey(w)).Select(s => this.rules[s]).ToList();
            }

            if (relations != null)
            {
                var allocateRuleIds = this.relations.Keys.ToList();
                var ruleType = ComponentRuleType.Allocation.OrdinalCode();

                var newRuleIds = ruleIds.Where(w => !allocateRuleIds.Contains(w)).ToList();

                // 这里绕开UW，否则UW变更，会导致工作单元发生Insert
                foreach (var d in this.repo.GetByQuery<component_relation>(x => newRuleIds.Contains(x.RULE_ID) && x.RULE_TYPE == ruleType, true))
                {
                    // Each rule id keeps at most one relation. A second matching row for the same
                    // RULE_ID makes Add throw.
                    this.relations.Add(d.RULE_ID, d);
                    // The flow is parsed eagerly, so GetFlow later finds it in relationsDTO
                    // without calling the base class.
                    this.relationsDTO[d.RULE_ID] = GetFlow(d);
                }

                relations = ruleIds.Where(w => this.relations.ContainsKey(w)).Select(s => this.relations[s]).ToList();
            }
        }

        /// <summary>
        /// 获取配装关系信息
        /// </summary>
        /// <param name="relation">配装关系</param>
        /// <returns>配装规则</returns>
        private static SCM.WMS7.DTO.Api.Component.ComponentRelationDTO GetFlow(component_relation relation)
        {
            // Deserializes the relation's RELATION JSON text into the flow DTO.
            return JsonConvert.DeserializeObject<SCM.WMS7.DTO.Api.Component.ComponentRelationDTO>(relation.RELATION);
        }

        /// <summary>
        /// 获取配装关系信息
        /// </summary>
        /// <returns>配装规则</returns>
        public override SCM.WMS7.DTO.Api.Component.ComponentRelationDTO GetFlow()
        {
            // An unregistered instance returns null instead of reaching the base GetFlow.
            if (!this.IsRegistered)
            {
                return null;
            }

            if (!this.relationsDTO.ContainsKey(this.RuleId))
            {
                // On a miss, the base class loads the relation for the current id, and the parsed
                // result is stored under that id for later registrations.
                this.relationsDTO.Add(this.RuleId, base.GetFlow());
            }

            return this.relationsDTO[this.RuleId];
        }
    }
}
