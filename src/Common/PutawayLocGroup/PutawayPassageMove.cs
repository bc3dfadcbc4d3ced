/*
 * Returns the passage of the most recent move-pick detail that has a passage and was created
 * within three months of the start of today, or null if there is none. Any condition set on the
 * reader is not applied.
 */
namespace SCM.WMS7.Service.Common.PutawayLocGroup
{
    using System;
    using System.Linq;
    using Quantum.Framework;
    using Quantum.FrameWorkCore.EFEx;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.Model.Models;

    /// <summary>
    /// 获取已出现过的最后一次移库巷道
    /// </summary>
    public class PutawayPassageMove : PutawayPassageBase
    {
        public PutawayPassageMove(IWmsWorkContext unity)
            : base(unity)
        {
        }

        public override decimal? GetLastPassage()
        {
            DateTime lastDate = DateTime.Now.Date.AddMonths(-3);
            return repo.GetQueryableByQuery<v_inv_move_pick_detail>(n => n.PASSAGE != null && n.CREATED_DATE >= lastDate).OrderByDescending(n => n.CREATED_DATE).FirstOrDefault()?.PASSAGE;
        }
    }
}
