using Quantum;
using Quantum.Framework;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.FilterComponent.Group
{
    /// <summary>
    /// Factory for inventory groupers: by the component's rotation rule group fields, or one
    /// group when the component has no rotation rule.
    /// </summary>
    public class InvGroupFactory : IInvGroupFactory
    {
        private IWmsWorkContext workContext;

        public InvGroupFactory(IWmsWorkContext workContext)
        {
            this.workContext = workContext;
        }

        public IInvGroup CreateGroup(inv_filter_component compontent)
        {
            if (string.IsNullOrEmpty(compontent?.ROTATION_RULE_ID))
            {
                return workContext.Resolve<EmptyInvGroup>();
            }
            var group = workContext.Resolve<FieldInvGroup>();
            group.Init(compontent.ROTATION_RULE_ID);
            return group;
        }
    }
}
