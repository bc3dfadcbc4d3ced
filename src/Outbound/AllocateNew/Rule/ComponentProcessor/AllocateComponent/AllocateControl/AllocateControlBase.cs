/*
 * Base for allocate controls. It keeps the component, and by default it allows an allocation
 * whenever some quantity is still left, whatever the amount. Each subclass decides when allocation
 * is complete.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.AllocateControl
{
    public abstract class AllocateControlBase : IAllocateControl
    {
        protected allocate_component Component { get; private set; }

        public virtual void Init(allocate_component component)
        {
            this.Component = component;
        }

        /// <summary>
        /// alloateQty is ignored here, and OffsetQtyAllocateControl overrides this check.
        /// </summary>
        public virtual bool IsCanAllocate(decimal alloateQty, decimal surplusQty)
        {
            return surplusQty > 0;
        }

        public abstract bool IsCompleted(decimal surplusQty);
    }
}
