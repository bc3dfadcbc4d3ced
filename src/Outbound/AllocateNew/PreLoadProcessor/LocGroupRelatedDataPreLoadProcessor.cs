/*
 * Fills the location-stock cache and the location-group cache for the locations given through
 * Init. Init must be called before PreLoad. Location groups are found by registering the location
 * ids with the location cache and reading each location's LOC_GROUP.
 */
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Outbound.AllocateNew.PreLoadProcessor
{
    public class LocGroupRelatedDataPreLoadProcessor : IPreLoadProcessor, ILocPreLoadProcessor
    {
        private List<string> locIds;
        private readonly CacheLocationData locationData;
        private readonly CacheLocInvRelatedData cacheLocInvRelatedData;
        private readonly CacheLocGroupRelatedData cacheLocGroupRelatedData;

        public LocGroupRelatedDataPreLoadProcessor(CacheLocationData locationData, ILocInvRelatedData cacheLocInvRelatedData, ILocGroupRelatedData cacheLocGroupRelatedData)
        {
            this.locationData = locationData;
            // The constructor needs the concrete cache types, and any other implementation of the
            // interfaces fails this cast.
            this.cacheLocInvRelatedData = (CacheLocInvRelatedData)cacheLocInvRelatedData;
            this.cacheLocGroupRelatedData = (CacheLocGroupRelatedData)cacheLocGroupRelatedData;
        }

        public void Init(List<string> locIds)
        {
            this.locIds = locIds;
        }

        public void PreLoad()
        {
            var locGroupIds = this.GetLocGroupIds();
            // The group ids are worked out first, because GetLocGroupIds registers the location
            // ids with the location cache.
            this.cacheLocInvRelatedData.Fill(this.locIds, new List<string>());
            this.cacheLocGroupRelatedData.Fill(locGroupIds, new List<string>());
        }

        private List<string> GetLocGroupIds()
        {
            this.locationData.RegisterIds(locIds);
            // Locations the cache doesn't return, or that have no group, are dropped. Ids are not
            // deduplicated, so two locations in group G give [G, G].
            return locIds.Select(s => this.locationData.GetLocation(s)?.LOC_GROUP).Where(w => !string.IsNullOrEmpty(w)).ToList();
        }

    }
}
