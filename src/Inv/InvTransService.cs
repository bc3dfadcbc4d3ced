/*
 * Lists inventory transaction records: the constructor pulls a CRUD repository and a unit of work
 * out of the supplied work context, and Search runs a repository query on inv_trans and turns each
 * entity into a query DTO through the shared AutoMapper configuration.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Framework;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.EFEx;
using System.Linq.Expressions;
using SCM.WMS7.Model.Models;
using Quantum;
using Quantum.DTO.Enum;
using Quantum.Exceptions;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.EX;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.StoredProc;
using SCM.WMS7.DTO.StoredProc.Wrap;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.GlobalExceptionHandling;
using SCM.WMS7.Service.Common.View;
using SCM.WMS7.Service.Cross;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Order;
using SCM.WMS7.Jobs.ShippingSetting;
using SCM.WMS7.Service.Config;
using Qt.WmsAssemblyResolve;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.NetCore.SystemFramework;
using SCM.WMS7.Service.Common.Exceptions;
using SCM.WMS7.Service.Receiving;
using SCM.WMS7.Service.Outbound.Shipping;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.Inv
{
    public class InvTransService : BaseService, IInvTransService
    {
        protected readonly IWmsWorkContext _unity;
        protected readonly CrudRepositoryBase _repo;
        protected readonly UnitOfWork<scmwmsContext> _unitofWork;

        /// <summary>
        /// Both dependencies come from the same work context that is kept in _unity, so they are
        /// resolved once per service instance rather than on each call.
        /// </summary>
        public InvTransService(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
        }

        public List<InvTransQueryDTO> Search(SearchParameters searchParameters)
        {
            // searchParameters go to GetByPage unchanged, and ToList on the next line materialises
            // the result, so the mapper receives a concrete list of entities.
            var data = this._repo.GetByPage<inv_trans>(searchParameters);
            return WmsAutoMapper.Mapper.Map<List<inv_trans>, List<InvTransQueryDTO>>(data.ToList());
        }
    }
}
