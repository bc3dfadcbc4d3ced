using SCM.Contract.WMS7;
using SCM.WMS7.Service.Tools.CacheKeys;
using Quantum.FrameWorkCore.Cache;

using SCM.RoleManage.DTO;
using System.ComponentModel.DataAnnotations.Schema;
using Quantum.FrameWorkCore.Extensions;

namespace SCM.WMS7.Service.Tools
{
    public class WMSSwitchDbContextFactory: ISwitchDbContextFactory
    {
        private Quantum.Framework.IWmsWorkContext _container;

        /// <summary>
        /// Keeps the injected work context for as long as this factory lives.
        /// </summary>
        public WMSSwitchDbContextFactory(Quantum.Framework.IWmsWorkContext container)
        {
            this._container = container;
        }
    }
}
