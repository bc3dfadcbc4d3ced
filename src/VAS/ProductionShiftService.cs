/*
 * Returns one page of production_shift rows, the production line work calendar, for the given
 * search parameters, through the injected CRUD repository.
 */
namespace SCM.WMS7.Service.VAS
{
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.EFEx.DynamicSearch;
    using SCM.WMS7.Model.Models;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// 产线工作日历
    /// </summary>
    public class ProductionShiftService : IProductionShiftService
    {
        private CrudRepositoryBase repo;

        public ProductionShiftService(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        public List<production_shift> Search(SearchParameters parameters)
        {
            // GetByPage applies the paging held in the parameters, and the page is materialised as
            // a list.
            return repo.GetByPage<production_shift>(parameters).ToList();
        }
    }
}
