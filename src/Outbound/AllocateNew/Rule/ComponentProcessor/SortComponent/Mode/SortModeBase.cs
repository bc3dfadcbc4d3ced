/*
 * Base for sort modes that holds the sort component. Init must run before Sort, since subclasses
 * read Component.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.SortComponent.Strategy;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.SortComponent.Mode
{
    public abstract class SortModeBase : ISortMode
    {
        /// <summary>
        /// Private setter, so only Init changes the component.
        /// </summary>
        protected inv_sort_component Component { get;private set; }
        
        public void Init(inv_sort_component component)
        {
            this.Component = component;
        }

        public abstract List<vinventory> Sort(List<vinventory> invs);
    }
}
