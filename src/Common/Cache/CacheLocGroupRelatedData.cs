/*
 * Keeps the location ids of every location group looked up, across registrations, and lets Fill
 * load many groups in one query. GetLocIds serves the registered group from this shared map and
 * falls back to the base query once per group.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Cache
{
    public class CacheLocGroupRelatedData : LocGroupRelatedData
    {
        private Dictionary<string, List<string>> locGroupLocIds;

        public CacheLocGroupRelatedData(CrudRepositoryBase repo): base(repo)
        {
            locGroupLocIds = new Dictionary<string, List<string>>();
        }

        public void Fill(List<string> locGroupIds, List<string> locs = null)
        {
            if (locGroupIds.IsEmpty())
                return;

            // Without a list to receive the ids, nothing is loaded. Groups already cached are
            // skipped. GeLocIds gives each new group an entry, empty if the group has no
            // locations, so every requested id is found afterwards. A group repeated in
            // locGroupIds appends its ids twice.
            if (locs != null)
            { 
                var ids = locGroupLocIds.Keys.ToList();
                var newIds = locGroupIds.Where(w => !ids.Contains(w)).ToArray();
                foreach (var _data in GeLocIds(newIds))
                {
                    locGroupLocIds.Add(_data.Key, _data.Value);
                }

                locs.AddRange(locGroupIds.Where(w => locGroupLocIds.ContainsKey(w))
                    .SelectMany(s => locGroupLocIds[s]));
            }
        }

        public override List<string> GetLocIds()
        {
            if (!IsRegister)
                return new List<string>();

            if (!locGroupLocIds.ContainsKey(locGroupId))
            {
                locGroupLocIds.Add(locGroupId, base.GetLocIds());
            }

            return locGroupLocIds[locGroupId];
        }

    }
}
