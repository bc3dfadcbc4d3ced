/*
 * Hand label service that only forwards its work context and unit-of-work objects to
 * AppServiceBase and adds no members of its own.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Print;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.TaskAssign;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.Json;
using Quantum.Applications.QuantumLock;
using Quantum.Applications.QuantumLock.Grpc.Client;
using SCM.WMS7.DTO.Common;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 手工标签服务
    /// </summary>
    public class HandLabelOrderAppService : AppServiceBase
    {
        /// <summary>
        /// Hands all three arguments to the base unchanged and does not check them for null here.
        /// </summary>
        public HandLabelOrderAppService(IWmsWorkContext unity, UnitOfWork<Model.Models.scmwmsContext> unitOfWork, UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }
    }
}
