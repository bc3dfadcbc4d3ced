/*
 * Finds the inventory filter components used by a set of allocate rules. GetFlows fills the rule
 * cache for all rule ids and reads each rule's flow tree. Those trees are flattened depth-first,
 * and only the nodes of type "20" are kept. Their ids are then looked up in inv_filter_component.
 * Init must be called before GetFilterComponent.
 */
using SCM.WMS7.DTO.Api.Component;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common;
using static Quantum.FrameWorkCore.WebUI.C;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Outbound.AllocateNew.DataProvide
{
    public class ComponentRelationDataProvide : IComponentRelationDataProvide
    {
        private List<string> ruleIds;
        private CrudRepositoryBase repo;
        private CacheAllocateRuleRelatedData allocateRuleRelatedData;

        public ComponentRelationDataProvide(IAllocateRuleRelatedData allocateRuleRelatedData, CrudRepositoryBase repo)
        {
            this.repo = repo;
            // The constructor requires the injected implementation to be a
            // CacheAllocateRuleRelatedData; any other implementation throws InvalidCastException
            // here.
            this.allocateRuleRelatedData = (CacheAllocateRuleRelatedData)allocateRuleRelatedData;
        }

        public void Init(List<string> ruleIds)
        {
            this.ruleIds = ruleIds;
        }

        public List<inv_filter_component> GetFilterComponent()
        {
            var flows = GetFlows();
            // Example: a root of type "10" whose child B (type "20") has a child C (type "20")
            // flattens to root, B, C, and the filter keeps B and C.
            var components = FlattenAndFilterComponents(flows, "20");

            // Returns an empty list without querying when no node matches.
            if (components.IsEmpty())
            {
                return new List<inv_filter_component>();
            }

            return GetFilterFlows(components.Select(s => s.Id).ToList());
        }


        private List<inv_filter_component> GetFilterFlows(List<string> ids)
        {
            return repo.GetByQuery<inv_filter_component>(a => ids.Contains(a.COMPONENT_ID));
        }

        private List<ComponentRelationDTO> FlattenAndFilterComponents(List<ComponentRelationDTO> components,string targetType)
        {
            return components
                  .SelectMany(c => new[] { c }.Concat(FlattenChildComponents(c)))
                  .ToList()
                  .Where(c => c.Type == targetType)
      .ToList();
        }

        /// <summary>
        /// Recursive pre-order walk that includes the whole subtree; a node with null children ends
        /// its branch.
        /// </summary>
        private IEnumerable<ComponentRelationDTO> FlattenChildComponents(ComponentRelationDTO component)
        {
            if (component.ChildComponents == null)
                return Enumerable.Empty<ComponentRelationDTO>();

            return component.ChildComponents
                .SelectMany(c => new[] { c }.Concat(FlattenChildComponents(c)));
        }

        private List<ComponentRelationDTO> GetFlows()
        {
            // The cache is filled for every rule at once, and each Register then selects one rule
            // before GetFlow reads its tree.
            allocateRuleRelatedData.Fill(ruleIds, new List<allocate_rule>(), new List<component_relation>());
            return ruleIds.Select(s =>
            {
                allocateRuleRelatedData.Register(s);
                return allocateRuleRelatedData.GetFlow();
            }).ToList();
        }
    }
}
