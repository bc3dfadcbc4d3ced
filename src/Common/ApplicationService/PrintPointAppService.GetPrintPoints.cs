/*
 * Reads one page of print_point rows from the repository using the caller's SearchParameters, and
 * maps them to PrintPointQueryDTO objects. The unit of work and its wrapper are stored and
 * exposed, but the query does not use them.
 */
using System.Collections.Generic;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.UnitFork;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using System.Linq;
using AutoMapper;
using SCM.WMS7.DTO.Command.Dictionary;
using SCM.WMS7.DTO.Query.Dictionary;
using SCM.WMS7.Model.Models.Dictionary;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 打印点应用服务
    /// </summary>
    public class PrintPointAppService : IAppService
    {
        /// <summary>
        /// The work context is used only to resolve the repository.
        /// </summary>
        IWmsWorkContext unity;
        private UnitOfWork<scmwmsContext> unitOfWork;

        public UnitOfWork<scmwmsContext> UnitOfWork
        {
            get { return unitOfWork; }
        }

        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;


        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap
        {
            get { return unitOfWorkWrap; }
        }

        private CrudRepositoryBase _repo;

        public PrintPointAppService(
            IWmsWorkContext unity,
            UnitOfWork<scmwmsContext> unitOfWork,
            UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap
            )
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.unitOfWorkWrap = unitOfWorkWrap;
            // The repository is resolved once per service instance and reused for every query.
            _repo = unity.Resolve<CrudRepositoryBase>();
        }

        public List<PrintPointQueryDTO> GetPrintPoints(SearchParameters search)
        {
            var print_points = _repo.GetByPage<print_point>(search);

            // The page is turned into a list before mapping, so an empty page maps to an empty
            // list.
            return WmsAutoMapper.Mapper.Map<List<print_point>, List<PrintPointQueryDTO>>(print_points.ToList());
        }
    }
}
