/*
 * Declares a customs-declaration application service that only passes its work context, unit of
 * work and unit-of-work wrapper to AppServiceBase, adding no members of its own.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Repository;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.CommonMethod;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.Framework;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public class ZALMEVOService : AppServiceBase
    {
        public ZALMEVOService(IWmsWorkContext unity, UnitOfWork<Model.Models.scmwmsContext> unitOfWork, UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {

        }
    }
}
