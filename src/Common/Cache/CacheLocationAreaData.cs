/*
 * Keeps every area fetched, keyed by area id, for the life of the instance, so re-registering an
 * area seen before costs no query. Fill loads many areas in one query. Register passes the cached
 * area to SetData on a new registration, and Get caches whatever the base lookup returns.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Cache
{
    public class CacheLocationAreaData : LocationAreaRelatedData, ILocationAreaFillData
    {
        private Dictionary<string, area> areas;

        public CacheLocationAreaData(CrudRepositoryBase repo) : base(repo)
        {
            areas = new Dictionary<string, area>();
        }

        public override void Register(string areaId)
        {
            base.Register(areaId);

            if (!IsNewRegister || string.IsNullOrEmpty(areaId))
                return;

            // An uncached id passes null, which SetData ignores, so the base Get still queries.
            SetData(areas.ContainsKey(areaId) ? areas[areaId] : null);
        }

        public override area Get()
        {
            if (!areas.ContainsKey(AreaId))
            {
                areas.Add(AreaId, base.Get());
            }
            return areas[AreaId];
        }

        public void Fill(List<string> areaIds, List<area> areas = null)
        { 
            if (areaIds == null || areaIds.Count == 0)
                return;

            if (areas != null)
            {
                var _data = repo.GetQueryableByQuery<area>(n => areaIds.Contains(n.AREA_ID), false);

                var _dic = _data.ToDictionary(n => n.AREA_ID, n => n);

                foreach (var areaId in areaIds)
                {
                    area area = null;
                    _dic.TryGetValue(areaId, out area);
                    // Ids not found are cached as null, so Get later returns null without querying
                    // again.
                    this.areas.Add(areaId, area);
                }

                areas.AddRange(_data);
            }
        }
    }

}
