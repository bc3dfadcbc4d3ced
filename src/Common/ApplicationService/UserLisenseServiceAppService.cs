/*
 * Declares an application service with no members of its own; its constructor only passes the work
 * context, unit of work and wrapper to AppServiceBase.
 */
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class UserLisenseServiceAppService : AppServiceBase
    {
        public UserLisenseServiceAppService(Quantum.Framework.IWmsWorkContext unity, Quantum.FrameWorkCore.EFEx.UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitOfWork, SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }
    }
}
