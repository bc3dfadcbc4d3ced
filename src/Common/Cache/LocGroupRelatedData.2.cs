/*
 * Resolves which active, available locations belong to a location group, reading location rows
 * through the repository. LocGroupRelatedData tracks one registered group at a time: Register
 * drops the remembered list when the group changes, and GetLocIds queries on its first call and
 * reuses that result until the next change. CacheLocGroupRelatedData also keeps every group it has
 * looked up, for the life of the instance. Its Fill loads several uncached groups in one query and
 * appends their locations to a caller's list.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Cache
{
    public class LocGroupRelatedData : ILocGroupRelatedData
    {
        protected CrudRepositoryBase repo;
        private List<string> locIds;
        protected string locGroupId;

        public LocGroupRelatedData(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        protected bool IsRegister => !string.IsNullOrWhiteSpace(locGroupId);

        /// <summary>
        /// 记录库位组
        /// </summary>
        public void Register(string locGroupId)
        {
            // An empty id always resets. Registering the same non-empty id again keeps the
            // remembered list.
            if (string.IsNullOrEmpty(locGroupId) || locGroupId != this.locGroupId)
            {
                Reset();
                this.locGroupId = locGroupId;
            }
        }

        /// <summary>
        /// 重置
        /// </summary>
        protected virtual void Reset()
        {
            locIds = null;
        }

        /// <summary>
        /// 获取当前库位组下库位
        /// </summary>
        public virtual List<string> GetLocIds()
        {
            if (locIds == null && !string.IsNullOrEmpty(locGroupId))
                locIds = GeLocIds(locGroupId)[locGroupId];
            return locIds ?? new List<string>();
        }

        /// <summary>
        /// 获取库位组下库位
        /// </summary>
        protected Dictionary<string, List<string>> GeLocIds(params string[] locGroupIds)
        {
            string status = LocationStatus.AVAILABLE.Code();
            var query = repo.GetQueryableByQuery<location>(n => locGroupIds.Contains(n.LOC_GROUP) && n.IS_ACTIVE == "Y" && n.STATUS == status, false);
            // Grouping by location and group before materialising removes duplicate rows. For
            // example, rows (L1,G1), (L1,G1), (L2,G1) give G1 → [L1, L2].
            var dicLocIds = query.GroupBy(n => new { n.LOC, n.LOC_GROUP }).Select(n => new { n.Key.LOC, n.Key.LOC_GROUP }).ToList()
                    ?.GroupBy(n => n.LOC_GROUP)?.ToDictionary(n => n.Key, n => n.Select(m => m.LOC).ToList());
            // Requested groups with no matching location get an empty list, so callers can index
            // the result by any id they passed.
            foreach (var locGroup in locGroupIds)
            {
                if (!dicLocIds.ContainsKey(locGroup))
                    dicLocIds.Add(locGroup, new List<string>());
            }
            return dicLocIds;
        }
    }

    /// <summary>
    /// 缓存库位组下库位
    /// </summary>
    public class CacheLocGroupRelatedData : LocGroupRelatedData
    {
        /// <summary>
        /// Group id → location list; entries are never removed, so they survive Register and Reset.
        /// </summary>
        private Dictionary<string, List<string>> locGroupLocIds;

        public CacheLocGroupRelatedData(CrudRepositoryBase repo) : base(repo)
        {
            locGroupLocIds = new Dictionary<string, List<string>>();
        }

        /// <summary>
        /// 填充库位组下库位缓存
        /// </summary>
        public void Fill(List<string> locGroupIds, List<string> locs = null)
        {
            if (StringHelper.IsEmpty(locGroupIds))
                return;
            // Nothing is loaded or appended unless locs is supplied. Only groups not yet in the
            // dictionary are queried.
            if (locs != null)
            {
                var ids = locGroupLocIds.Keys.ToList();
                var notIds = locGroupIds.Where(w => !ids.Contains(w)).ToArray();//未缓存住的
                foreach (var item in GeLocIds(notIds))
                {
                    locGroupLocIds.Add(item.Key, item.Value);
                }
                // Locations are appended in the order of locGroupIds, so a group listed twice
                // contributes its locations twice.
                locs.AddRange(locGroupIds.Where(w => locGroupLocIds.ContainsKey(w))
                    .SelectMany(s => locGroupLocIds[s]));
            }
        }

        /// <summary>
        /// 获取当前库位组下库位
        /// </summary>
        public override List<string> GetLocIds()
        {
            if (!IsRegister)
                return new List<string>();
            // The base call still remembers its result in the base field. Storing it here under
            // the group id lets a later Register of the same group skip the query.
            if (!locGroupLocIds.ContainsKey(locGroupId))
                locGroupLocIds.Add(locGroupId, base.GetLocIds());
            return locGroupLocIds[locGroupId];
        }
    }
}
