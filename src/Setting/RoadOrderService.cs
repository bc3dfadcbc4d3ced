/*
 * Returns one page of road_order records for the given search parameters through the shared CRUD
 * repository. It offers no other operations.
 */
using Autofac;
using Autofac.Features.AttributeFilters;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.Setting;
using Quantum.Framework;
using System.Collections.Generic;
using System.Transactions;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using System.Linq;

namespace SCM.WMS7.Service.Setting
{
    public class RoadOrderService : IRoadOrderService
    {
        private IWmsWorkContext unity;
        private CrudRepositoryBase repo;

        public RoadOrderService(IWmsWorkContext unity, CrudRepositoryBase repo)
        {
            this.repo = repo;
            this.unity = unity;
        }

        public List<road_order> Search(SearchParameters searchParameters)
        {
            // ToList materializes the page, so the query runs before the method returns.
            return repo.GetByPage<road_order>(searchParameters).ToList();
        }
    }
}
