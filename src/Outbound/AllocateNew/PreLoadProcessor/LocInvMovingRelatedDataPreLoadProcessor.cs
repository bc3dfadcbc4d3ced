/*
 * Fills the moving-stock cache for the locations passed to Init. The factory adds this preloader
 * only when some filter component sets a prohibited location. Init must run before PreLoad.
 */
using System.Collections.Generic;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Outbound.AllocateNew.PreLoadProcessor
{
    public class LocInvMovingRelatedDataPreLoadProcessor : IPreLoadProcessor, ILocPreLoadProcessor
    {
        private List<string> locIds;
        private readonly CacheLocInvMovingRelatedData cacheLocInvMovingRelatedData;

        public LocInvMovingRelatedDataPreLoadProcessor(ILocInvMovingRelatedData cacheLocInvMovingRelatedData)
        {
            // Requires the concrete cache class, so any other implementation of the interface
            // fails the cast.
            this.cacheLocInvMovingRelatedData = (CacheLocInvMovingRelatedData)cacheLocInvMovingRelatedData;
        }

        public void Init(List<string> locIds)
        {
            this.locIds = locIds;
        }

        public void PreLoad()
        {
            this.cacheLocInvMovingRelatedData.Fill(locIds);
        }
    }
}
