using System;
using Quantum.Framework;

namespace SCM.WMS7.Service.VAS
{
    /// <summary>
    /// The base of the VAS order services (VasOrderService, AssemblyService): the framework's
    /// service base with the work context the service runs in.
    /// </summary>
    public abstract class BaseVasService : Quantum.FrameWorkCore.BaseClass.Service.BaseService
    {
        private readonly IWmsWorkContext workContext;

        protected BaseVasService()
        {
        }

        protected BaseVasService(IWmsWorkContext unity)
        {
            workContext = unity;
        }

        /// <summary>Runs <paramref name="changes"/>, then saves the pending changes of the work context.</summary>
        protected void Commit(Action changes)
        {
            changes?.Invoke();
            (workContext ?? Resolve<IWmsWorkContext>()).Commit();
        }
    }
}
