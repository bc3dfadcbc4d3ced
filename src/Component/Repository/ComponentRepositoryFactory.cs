/*
 * Picks the repository for a component type by resolving it from the work context, so each
 * repository gets its own dependencies injected.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum.Component;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service.Component.Repository
{
    public class ComponentRepositoryFactory : IComponentRepositoryFactory
    {
        private IWmsWorkContext context;

        public ComponentRepositoryFactory(IWmsWorkContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// Six types are mapped here. Sort uses the inventory sort repository, and Start uses the
        /// repository that stores nothing.
        /// </summary>
        public IComponentRepository Create(Outbound.AllocateNew.Rule.Enum.ComponentType type)
        {
            switch (type)
            {
                case Outbound.AllocateNew.Rule.Enum.ComponentType.Start:
                    return context.Resolve<BeginComponentRepository>();
                case Outbound.AllocateNew.Rule.Enum.ComponentType.Condition:
                    return context.Resolve<ConditionComponentRepository>();
                case Outbound.AllocateNew.Rule.Enum.ComponentType.InvFilter:
                    return context.Resolve<InvFilterComponentRepository>();
                case Outbound.AllocateNew.Rule.Enum.ComponentType.Sort:
                    return context.Resolve<InvSortComponentRepository>();
                case Outbound.AllocateNew.Rule.Enum.ComponentType.Allocate:
                    return context.Resolve<AllocateComponentRepository>();
                case Outbound.AllocateNew.Rule.Enum.ComponentType.PrePost:
                    return context.Resolve<PrePostComponentRepository>();
                default:
                    // Any other enum value, including values that are not defined in the enum,
                    // fails with a BusinessException whose message is formatted through C.R.
                    throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("组件类型[{0}]没有存储"), type));
            }
        }
    }
}
