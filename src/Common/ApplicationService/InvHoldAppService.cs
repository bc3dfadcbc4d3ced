/*
 * Inventory hold service on AppServiceBase that exposes an identity string through a getter-only
 * property.
 */
using Quantum.Applications.QuantumLock;
using Quantum.Applications.QuantumLock.Grpc.Client;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.VAS.VasOrderService;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class InvHoldAppService : AppServiceBase
    {
        private string identity;

        /// <summary>
        /// Forwards its arguments to the base and leaves identity unset, so it is null after
        /// construction.
        /// </summary>
        public InvHoldAppService(IWmsWorkContext unity, UnitOfWork<Model.Models.scmwmsContext> unitOfWork, UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        /// <summary>
        /// Expression-bodied getter over the field, with no setter.
        /// </summary>
        public string Identity { get => identity; }
    }
}
