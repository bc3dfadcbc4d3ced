/*
 * Sealed application service whose only member is a constructor that forwards the work context and
 * both unit-of-work objects to AppServiceBase, so it adds no behaviour beyond that base class and
 * cannot be extended.
 */
using SCM.Contract.WebWork;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.CustomModels;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Base;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ServiceCommon;
using SCM.WMS7.Service.Common.ServiceCommon.MixService;
using SCM.WMS7.Service.Option;
using FunctionStatusProxyService;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.JsonEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.Filters;
using SCM.WMS7.Model;
using Newtonsoft.Json.Linq;
using Quantum.Applications;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public sealed class TallyAppService : AppServiceBase
    {
        public TallyAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
            : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }
    }
}
