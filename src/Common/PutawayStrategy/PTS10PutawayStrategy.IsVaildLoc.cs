using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.PutawayStrategy
{
    public partial class PTS10PutawayStrategy
    {
        public PTS10PutawayStrategy(Quantum.Framework.IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
            this.locInfo = unity.Resolve<CacheLocationData>();
        }

        /// <summary>
        /// The location the LPN is being put away to: the target of its putaway task still in process.
        /// </summary>
        private string GetPutawayingLoc()
        {
            return repo.GetByQuery<putaway_task_detail>(t => t.LPN_ID == lpnId && t.PT_STATUS_SC == PutawayStatus.Processing)
                .Select(t => t.TO_LOC).FirstOrDefault(t => !string.IsNullOrEmpty(t));
        }

        /// <summary>
        /// A location takes the LPN when it is the location the LPN is already being put away to, or, with none,
        /// when a usage row of the LPN's type admits its category and usage (MatchLocUsed) and no other LPN's
        /// processing task (SetProcessingTask) is heading to it.
        /// </summary>
        public bool IsVaildLoc(string locId)
        {
            if (!string.IsNullOrEmpty(putawayingLoc))
            {
                return locId == putawayingLoc;
            }
            var loc = locInfo.GetLocation(locId);
            if (loc == null || lpnLocUseds == null || MatchLocUsed(loc) == null)
            {
                return false;
            }
            return tasks == null || !tasks.Any(t => t.LPN_ID != lpnId && (string.IsNullOrEmpty(t.TO_LOC) ? t.SUGGEST_LOC : t.TO_LOC) == locId);
        }
    }
}
