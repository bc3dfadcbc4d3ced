/*
 * Sets up a service on AppServiceBase that hands its work context and both units of work to the
 * base class and keeps a CRUD repository resolved from that same context.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.CommandStack;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Extend.Models;
using Quantum.FrameWorkCore.Utility;
using SCM.Contract.Cloud;
using SCM.Contract.Cloud.IService;
using SCM.Contract.Common;
using SCM.Contract.Common.Models;
using SCM.Contract.Common.Models.Enums;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.Tools;
using SCM.WMS7.DTO.Dto;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.List;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public class ValleliaService : AppServiceBase
    {
        CrudRepositoryBase _repo;

        /// <summary>
        /// The unit of work and its wrapper go straight to the base constructor, while the
        /// repository is fetched here, so the work context must be able to resolve
        /// CrudRepositoryBase when the service is built.
        /// </summary>
        public ValleliaService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this._repo = unity.Resolve<CrudRepositoryBase>();
        }
    }
}
