using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public class CacheLpnDetailRelatedData : ICacheLpnDetailRelatedData
    {
        protected CrudRepositoryBase repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public CacheLpnDetailRelatedData(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        /// <summary>
        /// One list for the object's lifetime. The first query's result serves every later call.
        /// </summary>
        private List<lpn_detail> details;
        
        public List<lpn_detail> GetDetailsByLpnId(string lpnId)
        {
            if (details != null)
            {
                // After the first load, results come only from the rows fetched then. Other LPN
                // ids are not queried.
                return details.Where(x=>x.LPN_ID == lpnId).ToList();
            }
            
            details = repo.GetByQuery<lpn_detail>(x => x.LPN_ID == lpnId,true,false);

            return details;
        }

        public List<lpn_detail> SearchLpnDetails(QueryModel search)
        {
            if (details != null)
            {
                // Once loaded, the search argument is ignored and the cached list is returned.
                return details;
            }

            details = QueryableExtensions.Where(repo.GetQueryableByQuery<lpn_detail>(), search, "").ToList();

            return details;
        }
    }
}
