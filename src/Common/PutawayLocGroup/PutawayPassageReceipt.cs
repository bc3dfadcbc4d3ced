/*
 * Returns the passage of the most recent putaway task detail that has a passage and was created
 * within three months of the start of today, or null if there is none.
 */
namespace SCM.WMS7.Service.Common.PutawayLocGroup
{
    using System;
    using System.Linq;
    using Quantum.Framework;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.EFEx.DynamicSearch;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.Model.Models;

    public class PutawayPassageReceipt: PutawayPassageBase
    {
        public PutawayPassageReceipt(IWmsWorkContext unity)
            : base(unity)
        {
        }

        public override decimal? GetLastPassage()
        {
            DateTime lastDate = DateTime.Now.Date.AddMonths(-3);
            var query = repo.GetQueryableByQuery<v_putaway_task_detail>(n => n.PASSAGE != null && n.CREATED_DATE >= lastDate);
            if (condition != null)
            {
                // The optional dynamic filter, e.g. rule id and line id, narrows which tasks count
                // as "last".
                query = query.Where(condition);
            }
            return query.OrderByDescending(n => n.CREATED_DATE).FirstOrDefault()?.PASSAGE;
        }
    }
}
