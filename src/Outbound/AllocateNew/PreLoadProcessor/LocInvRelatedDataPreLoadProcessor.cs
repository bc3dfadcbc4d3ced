/*
 * Fills the location-stock cache for the locations passed to Init. The factory adds it when a
 * SKU-count limit applies. Init must run before PreLoad.
 */
using System.Collections.Generic;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Outbound.AllocateNew.PreLoadProcessor
{
    public class LocInvRelatedDataPreLoadProcessor : IPreLoadProcessor, ILocPreLoadProcessor
    {
        private List<string> locIds;
        private CacheLocationData cacheLocationData;
        private readonly CacheLocInvRelatedData cacheLocInvRelatedData;

        public LocInvRelatedDataPreLoadProcessor(ILocInvRelatedData cacheLocInvRelatedData, CacheLocationData cacheLocationData)
        {
            this.cacheLocationData = cacheLocationData;
            // Only the concrete cache class is accepted here, and any other implementation of the
            // interface fails the cast.
            this.cacheLocInvRelatedData = (CacheLocInvRelatedData)cacheLocInvRelatedData;
        }

        public void Init(List<string> locIds)
        {
            this.locIds = locIds;
        }

        public void PreLoad()
        {
            // The location ids are registered with the location cache before the stock cache is
            // filled for them.
            cacheLocationData.RegisterIds(this.locIds);
            this.cacheLocInvRelatedData.Fill(this.locIds, new List<string>());
        }
    }
}
