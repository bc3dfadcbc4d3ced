using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.DTO.Query.Owner
{
    /// <summary>
    /// The location order of one inventory count: the active sort rows of its count rule, in
    /// EXECUTE_SEQ_NO order.
    /// </summary>
    public class InvCountProcessor
    {
        private readonly CrudRepositoryBase repo;
        private inv_count invCount;

        public InvCountProcessor(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        public void Init(string invCountId)
        {
            invCount = repo.GetByID<inv_count>(invCountId);
        }

        /// <summary>
        /// One sort entry for each active sort row whose field is a location column; empty when
        /// the count or its rule has none.
        /// </summary>
        public List<PageInfo> GetInvCountFieldSortPage()
        {
            if (invCount == null)
            {
                return new List<PageInfo>();
            }
            var locationFields = typeof(location).GetProperties().Select(p => p.Name).ToList();
            return repo.GetByQuery<inv_count_sort>(s => s.INVCOUNT_RULE_ID == invCount.INVCOUNT_RULE_ID && s.IS_ACTIVE == "Y", true, true)
                .OrderBy(s => s.EXECUTE_SEQ_NO)
                .Where(s => locationFields.Contains(s.INV_COUNT_FIELD))
                .Select(s => new PageInfo { SortField = s.INV_COUNT_FIELD, SortDirection = s.INV_COUNT_SORT_MODE })
                .ToList();
        }

        /// <summary>A location of the count, as a row of a skip-paged list.</summary>
        public class InvCountLocation : IsDataCompleted
        {
            public bool IsCompleted { get; set; }
            public string LOC { get; set; }
        }
    }
}
