/*
 * Application service that passes the work context and both unit-of-work wrappers to its base
 * class and keeps a CRUD repository for its own calls.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Common.Request;
using SCM.WMS7.DTO.Common.Response;
using SCM.WMS7.DTO.WMS.Response.SOService.Shipping;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.EFEx;
using Quantum.Framework.Exceptions;
using SCM.WMS7.DTO.ApiModel;
using SCM.WMS7.Service.CV.Utility;
using SCM.WMS7.DTO.ApiModel.Response;
using SCM.WMS7.DTO.WMS.Response.StockService;
using Quantum.Framework.Extensions;
using SCM.WMS7.Service.SO;
using SCM.WMS7.DTO.WMS.InsequenceStockService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public class DMLService : AppServiceBase
    {
        /// <summary>
        /// Assigned only in the constructor, so it holds whichever repository the caller supplies.
        /// </summary>
        private CrudRepositoryBase repo;

        /// <summary>
        /// The first three arguments go straight to AppServiceBase, and the repository is stored
        /// here.
        /// </summary>
        public DMLService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap, CrudRepositoryBase repo)
            : base(unity, unitOfWork, unitOfWorkWrap)
        {
            this.repo = repo;
        }
    }
}
