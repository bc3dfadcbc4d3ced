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
    /// <summary>
    /// Maps a ComponentType to the repository that stores that kind of component.
    /// </summary>
    public class ComponentRepositoryFactory : IComponentRepositoryFactory
    {
        private IWmsWorkContext context;

        public ComponentRepositoryFactory(IWmsWorkContext context)
        {
            this.context = context;
        }
    }
}
