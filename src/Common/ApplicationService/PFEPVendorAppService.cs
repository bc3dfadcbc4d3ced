/*
 * An application service with only a constructor that hands the work context, unit of work and
 * wrapper to AppServiceBase.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class PFEPVendorAppService:AppServiceBase
    {
        public PFEPVendorAppService(IWmsWorkContext unity, Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }
    }
}
