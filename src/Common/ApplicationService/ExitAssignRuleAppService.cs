/*
 * Outbound strategy service that keeps the work context and both unit-of-work objects passed to
 * its constructor. It returns the unit-of-work objects through read-only properties to satisfy
 * IAppService, and unlike the equipment service it takes no repository.
 */
using Quantum.Framework;
using Quantum.Framework.Log.Grpc.Client;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common.TaskAssign;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using AutoMapper;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 出库策略应用服务
    /// </summary>
    public class ExitAssignRuleAppService : IAppService
    {
        /// <summary>
        /// Stored by the constructor only; no property exposes it.
        /// </summary>
        private IWmsWorkContext unity;
        private UnitOfWork<Model.Models.scmwmsContext> unitOfWork;
        private UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap;

        public ExitAssignRuleAppService(IWmsWorkContext unity, UnitOfWork<Model.Models.scmwmsContext> unitOfWork, UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.unitOfWorkWrap = unitOfWorkWrap;
        }

        /// <summary>
        /// Returns the object given to the constructor, and because there is no setter it cannot be
        /// replaced afterwards.
        /// </summary>
        public UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> UnitOfWork
        {
            get { return unitOfWork; }
        }

        public UnitOfWorkWrap<Model.Models.scmwmsContext> UnitOfWorkWrap
        {
            get { return unitOfWorkWrap; }
        }
    }
}
