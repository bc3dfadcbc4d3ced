/*
 * Subclass of AppServiceBase that adds no members of its own; its constructor hands the work
 * context, unit of work and unit-of-work wrapper straight to the base class.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.AppService;
using SCM.WMS7.Service.Common.DDLParser;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class AppServiceBusinessBase : AppServiceBase
    {
        public AppServiceBusinessBase(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork,
            UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }
    }
}
