/*
 * Resolves a location group to the ids of its locations that are active and in AVAILABLE status.
 * The list is cached for the registered group until Register names a different one. GeLocIds does
 * the work for any number of groups in one query and is shared with subclasses.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Cache
{
    public partial class LocGroupRelatedData : ILocGroupRelatedData
    {
        private List<string> locIds;
        protected string locGroupId;
        protected CrudRepositoryBase repo;

        public LocGroupRelatedData(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        protected bool IsRegister { get { return !string.IsNullOrWhiteSpace(locGroupId); } }

        public void Register(string locGroupId)
        {
            if (string.IsNullOrEmpty(locGroupId) || locGroupId != this.locGroupId)
            {
                Reset();
                this.locGroupId = locGroupId;
            }
        }

        protected virtual void Reset()
        {
            locIds = null;
        }

        public virtual List<string> GetLocIds()
        {
            if (locIds == null && !string.IsNullOrEmpty(locGroupId))
            {
                // Indexing by locGroupId is safe because GeLocIds adds an entry for every
                // requested group.
                locIds = GeLocIds(new string[] { locGroupId })[locGroupId];
            }
            return locIds ?? new List<string>();
        }

        /// <summary>
        /// 获取库位组下库位
        /// </summary>
        protected Dictionary<string, List<string>> GeLocIds(params string[] locGroupIds)
        {
            string status = LocationStatus.AVAILABLE.Code();
            var query = repo.GetQueryableByQuery<location>(n => locGroupIds.Contains(n.LOC_GROUP) && n.IS_ACTIVE == "Y" && n.STATUS == status, false);
            // Grouping by LOC and LOC_GROUP in the query removes duplicate rows, and the second
            // grouping builds one list per group. Example: G1 holding L1 twice and L2, with G2
            // also requested, gives {G1: [L1, L2], G2: []}.
            var dicLocIds = query.GroupBy(n => new { n.LOC, n.LOC_GROUP }).Select(n => new { n.Key.LOC, n.Key.LOC_GROUP }).ToList()
                    ?.GroupBy(n => n.LOC_GROUP)?.ToDictionary(n => n.Key, n => n.Select(m => m.LOC).ToList());
            foreach (var locGroup in locGroupIds)
            {
                if (!dicLocIds.ContainsKey(locGroup))
                    dicLocIds.Add(locGroup, new List<string>());
            }
            return dicLocIds;
        }
    }
}
