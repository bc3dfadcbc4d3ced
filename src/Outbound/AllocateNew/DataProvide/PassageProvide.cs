/*
 * Supplies the passage of the latest allocated location during one allocation run. The value is
 * looked up on demand, cached once it is positive, and cleared by Init.
 */
using Quantum.FrameWorkCore.SmartCacheMemory;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.Redis.Repository.BasicData;
using SCM.WMS7.Redis.Store.BaseData;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Repository.ReadOnlyRepository;

namespace SCM.WMS7.Service.Outbound.AllocateNew.DataProvide
{
    public class PassageProvide: IPassageProvide
    {
        private decimal passageId = 0;
        private CacheLocationData locationData;
        private ILocLatestRelatedData locLatestData;

        public PassageProvide(ILocLatestRelatedData locLatestData, CacheLocationData locationData)
        {
            this.locationData = locationData;
            this.locLatestData = locLatestData;
        }

        /// <summary>
        /// 初始化参数
        /// </summary>
        public void Init()
        {
            Set(decimal.Zero);
            this.locLatestData.Init();
        }

        public virtual decimal Get()
        {
            // Only a positive passage is cached. A zero result leads to a fresh lookup on the next
            // call.
            if (this.passageId > decimal.Zero)
            {
                return this.passageId;
            }

            var latestLoc = locLatestData.GetLatestAllocateLoc();
            // With no latest location, the current value is returned as-is, which is zero right
            // after Init.
            if (string.IsNullOrEmpty(latestLoc))
            {
                return this.passageId;
            }

            locationData.Register(latestLoc);
            // Gives zero when the location is not found or has no passage.
            this.passageId = locationData.GetLocation()?.PASSAGE ?? decimal.Zero;

            return this.passageId;
        }

        public virtual void Set(decimal p)
        {
            this.passageId = p;
        }
    }
}
