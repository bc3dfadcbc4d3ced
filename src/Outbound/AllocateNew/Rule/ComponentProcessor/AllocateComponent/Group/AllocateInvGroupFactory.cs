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
        /// The grouper of the component's GROUP_MODE; the code is the class name: the tree shows no other code ("Passage" ->
        /// PassageAllocateInvGroup, "Empty" or none -> EmptyAllocateInvGroup).
        /// </summary>
        public IAllocateInvGroup Create(allocate_component component)
        {
            switch (component.GROUP_MODE?.ToLowerInvariant())
            {
                case null:
                case "":
                case "empty": return workContext.Resolve<EmptyAllocateInvGroup>();
                case "passage": return workContext.Resolve<PassageAllocateInvGroup>();
                default: throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("分配组件[{0}]分组方式[{1}]不存在"), component.COMPONENT_ID, component.GROUP_MODE));
            }
        }
    }
}
