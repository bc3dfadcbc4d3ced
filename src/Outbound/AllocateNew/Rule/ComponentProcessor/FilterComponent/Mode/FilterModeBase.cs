/*
 * Holds the inv_filter_component passed to Init, which must run before Filter.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.FilterComponent.Mode
{
    public abstract class FilterModeBase : IFilterMode
    {
        protected inv_filter_component Component { get; private set; }

        public void Init(inv_filter_component component)
        {
            this.Component = component;
        }

        public abstract List<vinventory> Filter(List<vinventory> invs);
    }
}
