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
        /// One list for the object's lifetime, holding the rows of every LPN id loaded so far.
        /// </summary>
        private List<lpn_detail> details;

        private readonly HashSet<string> loadedLpnIds = new HashSet<string>();
        
        public List<lpn_detail> GetDetailsByLpnId(string lpnId)
        {
            if (details != null && loadedLpnIds.Contains(lpnId))
            {
                // Rows of an LPN id already loaded come from the list; other LPN ids are queried.
                return details.Where(x=>x.LPN_ID == lpnId).ToList();
            }
            
            var rows = repo.GetByQuery<lpn_detail>(x => x.LPN_ID == lpnId,true,false);
            details = details ?? new List<lpn_detail>();
            details.AddRange(rows);
            loadedLpnIds.Add(lpnId);

            return rows;
        }

        public List<lpn_detail> SearchLpnDetails(QueryModel search)
        {
            return QueryableExtensions.Where(repo.GetQueryableByQuery<lpn_detail>(), search, "").ToList();
        }
    }
}
