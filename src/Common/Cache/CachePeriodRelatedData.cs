/*
 * Holds the period_setting row for one registered period id and memoizes it until Register
 * switches to a different id.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public class CachePeriodRelatedData : ICachePeriodRelatedData
    {
        protected CrudRepositoryBase repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public CachePeriodRelatedData(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        private string periodId;
        
        private period_setting period;

        private bool IsRegistered
        {
            get { return !string.IsNullOrEmpty(periodId); }
        }

        public void Register(string periodId)
        {
            // Registering the same id keeps the memoized row, while a new or empty id clears it.
            if (string.IsNullOrEmpty(periodId) || periodId != this.periodId)
            {
                this.periodId = periodId;
                Reset();
            }
        }

        private void Reset()
        {
            period = null;
        }

        public period_setting Get()
        {
            if (period!=null)
            {
                return period;
            }
            // With no id registered, Get returns null without querying.
            if (IsRegistered)
            {
                // If the query returns null, nothing is memoized, so the next Get queries again.
                period = repo.Get<period_setting>(x=>x.PERIOD_SETTING_ID==periodId,false);
            }
            return period;
        }
    }
}
