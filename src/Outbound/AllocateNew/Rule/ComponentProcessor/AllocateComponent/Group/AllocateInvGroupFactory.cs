using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.Group
{
    /// <summary>
    /// 分组器创建工厂类型
    /// </summary>
    public class AllocateInvGroupFactory : IAllocateInvGroupFactory
    {
        private Quantum.Framework.IWmsWorkContext workContext;
     
        /// <summary>
        /// Holds only the work context; no grouper is built in what is shown here.
        /// </summary>
        public AllocateInvGroupFactory(Quantum.Framework.IWmsWorkContext workContext)
        {
            this.workContext = workContext;
        }
        /// <summary>
        /// Whether a component groups the stock by aisle (PassageAllocateInvGroup) or not at all (EmptyAllocateInvGroup) is held by a setting the component does not carry; shown nowhere in the tree.
        /// </summary>
        public IAllocateInvGroup Create(allocate_component component)
        {
            throw new System.NotSupportedException("AllocateInvGroupFactory.Create is not in this tree.");
        }
    }
}
