/*
 * Replaces the last-putaway lookup for replenishment: the preferred location is the target
 * location of the newest completed or closed replenishment for the order owner and SKU, with a
 * move id, executed in the past seven days.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Linq;

namespace SCM.WMS7.Service.Common.SuggestLoc
{
    public class ReplenishmentSuggestLocService : PutawaySuggestLocService
    {
        public ReplenishmentSuggestLocService(IWmsWorkContext unity) : base(unity)
        {
            this.repo = unity.Resolve<CrudRepositoryBase>();
        }

        protected CrudRepositoryBase repo;
        public override string GetLastptLoc(SuggestLocRequestDTO request)
        {
            // The window starts at midnight seven days before today, so the whole of that day is
            // included.
            var dt = DateTime.Now.Date.AddDays(-7);
            string[] completedStatus = { ReplenishmentStatus.Conmplete.ToString(), ReplenishmentStatus.Closed.ToString() };
            var loc = repo.GetQueryableByQuery<replenishment>(n => n.OWNER_ID == request.OwnerId && n.SKU_ID == request.SkuId && completedStatus.Contains(n.REPLENISHMENT_STATUS_SC) && !string.IsNullOrEmpty(n.MOVE_ID) && n.EXECUTE_DATE >= dt).OrderByDescending(n => n.EXECUTE_DATE).Select(n => n.TO_LOC).FirstOrDefault();
            // No qualifying replenishment gives an empty string, which leaves the candidate order
            // unchanged.
            return loc ?? string.Empty;
        }
    }
}
