/*
 * Keeps one processor per ComponentRelationDTO, building it on first request and clearing its
 * completion flag on every request after that. Create checks the component's Type against
 * ComponentType, resolves a processor from the work context keyed by that Type string, initialises
 * it with the component and the stock provider, and caches it. GetCreated only looks up and never
 * builds. Init walks every cached processor and, for AllocateProcessor instances, also clears
 * IsAllocateComplete, so a new allocation pass starts with every component unfinished.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Api.Component;
using SCM.WMS7.Service.Inv.AllocationInvProvide;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.Enum;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor
{
    public class ComponentProcessorFactory : IComponentProcessorFactory
    {
        /// <summary>
        /// Keyed by the DTO's own Equals and GetHashCode, so two DTO objects share an entry only if
        /// those say they are equal.
        /// </summary>
        private Dictionary<ComponentRelationDTO, IComponentProcessor> components;
        private IWmsWorkContext workContext;
        public ComponentProcessorFactory(IWmsWorkContext workContext)
        {
            this.workContext = workContext;
            this.components = new Dictionary<ComponentRelationDTO, IComponentProcessor>();
        }
        //重置所有组件
        public void Init()
        {
            foreach (var item in components)
            {
                this.ResetComponent(item.Value, true);
            }
        }

        /// <summary>
        /// Returns null for a component that Create has not yet built; it never builds one.
        /// </summary>
        public IComponentProcessor GetCreated(ComponentRelationDTO component)
        {
            if (!this.components.ContainsKey(component))
            {
                return null;
            }
            else
            {
                return this.components[component];
            }
        }
        /// <summary>
        /// Init runs only when the processor is first built, so a different allocationInvProvide
        /// passed on a later call for the same component is ignored.
        /// </summary>
        public IComponentProcessor Create(ComponentRelationDTO component, IAllocationInvProvide allocationInvProvide)
        {
            if (!this.components.ContainsKey(component))
            {

                var type = component.Type.ToCodeEnum<ComponentType>();
                // A null result means the Type string matches no ComponentType; the exception
                // names the Id and Type, and nothing is resolved or cached.
                if (type==null)
                {
                    throw new ArgumentException($"组件[{ component.Id }]类型[{ component.Type }]有误");
                }
                IComponentProcessor componnetProcessor= this.workContext.Resolve<IComponentProcessor>(component.Type);
                componnetProcessor.Init(component, allocationInvProvide);
                this.components.Add(component, componnetProcessor);
            }
            // Runs for new and cached processors alike, with isReallocate false, so
            // AllocateProcessor's IsAllocateComplete survives; only Init clears it.
            this.ResetComponent(this.components[component]);
            return this.components[component];
        }
        private void ResetComponent(IComponentProcessor componentProcessor, bool isReallocate = false)
        {
            componentProcessor.IsComplete =false;
            if (isReallocate && componentProcessor is AllocateProcessor)
            {
                ((AllocateProcessor)componentProcessor).IsAllocateComplete = false;
            }
        }
    }
}
