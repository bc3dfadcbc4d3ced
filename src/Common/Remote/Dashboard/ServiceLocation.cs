using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Remote.Dashboard
{
    /// <summary>
    /// Finds the dashboard services, working on one unit of work.
    /// </summary>
    public class ServiceLocation
    {
        private readonly UnitOfWork<scmwmsContext> _unitOfWork;

        public ServiceLocation(UnitOfWork<scmwmsContext> unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        /// <summary>The service registered for T in the work context (ctx), for the data of dbContext.</summary>
        public T CreateService<T>(scmwmsContext dbContext, IWmsWorkContext ctx)
        {
            return ctx.Resolve<T>();
        }
    }
}
