/*
 * An application service that adds no members of its own; its constructor hands the work context,
 * unit of work and unit-of-work wrapper straight to AppServiceBase.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class MaintenancePlanAppService : AppServiceBase
    {
        public MaintenancePlanAppService(IWmsWorkContext unity ,Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> unitOfWork,UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity,unitOfWork,unitOfWorkWrap)
        {

        }
    }
}
