using Quantum.Framework;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Inbound.Putaway
{
    /// <summary>
    /// Holds only the work context; it exposes no members of its own, so it adds nothing to how
    /// putaway orders are loaded.
    /// </summary>
    public class LoadDataProvideManager : ILoadDataProvideManager
    {
        private IWmsWorkContext unity;
        public LoadDataProvideManager(IWmsWorkContext unity)
        {
            this.unity = unity;
        }
    }
}
