/*
 * Init loads one page of vinventory rows matching the given search parameters, and GetVinventories
 * returns that stored list, which is null until Init has run.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.GenerateInventory
{
    public class SearchInventoryProcess : IAssignInv
    {
        private List<vinventory> _inventoies;
        IWmsWorkContext _unity;
        CrudRepositoryBase _repo;

        public SearchInventoryProcess(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
        }

        public List<vinventory> GetVinventories()
        {
            return _inventoies;
        }

        public void Init(SearchParameters searchParam)
        {
            // ToList materialises the page at Init time, so later calls to GetVinventories return
            // the same snapshot.
            _inventoies = _repo.GetByPage<vinventory>(searchParam).ToList();
        }
    }
}
