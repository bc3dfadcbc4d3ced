/*
 * Application service with no operations of its own; its constructor only hands the work context
 * and both unit-of-work objects to AppServiceBase.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Option;
using Quantum.FrameWorkCore.JsonEx;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.IService;
using SCM.Contract.WebWork;
using SCM.WMS7.Service.Base;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class SyncTransDataAppService : AppServiceBase
    {
        private IWmsWorkContext unity;

        public SyncTransDataAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
            : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }
    }
}
