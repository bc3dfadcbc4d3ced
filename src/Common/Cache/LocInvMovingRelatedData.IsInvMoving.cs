/*
 * Reports whether a location is the source or the destination of an inventory move whose pick
 * detail is still New or PartConfirmed. State is a registered location plus a direction
 * (LocMovingType). Register clears the remembered flag when either of them changes, and
 * IsInvMoving queries on its first call. GetInvMoving returns, for each location, a two-slot flag
 * array indexed by the direction's ordinal. The cache subclass keeps these arrays per location for
 * the instance's lifetime, and its Fill preloads uncached locations in one query.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;
using InvMove = SCM.WMS7.DTO.Enum.InvMoveStatus;

namespace SCM.WMS7.Service.Common.Cache
{
    public class LocInvMovingRelatedData : ILocInvMovingRelatedData
    {
        protected CrudRepositoryBase repo;
        protected string locId;
        protected LocMovingType type;
        private bool? isInvMoving;

        public LocInvMovingRelatedData(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        protected bool IsRegister => !string.IsNullOrWhiteSpace(locId);

        /// <summary>
        /// 缓存库位
        /// </summary>
        public void Register(string locId, LocMovingType type)
        {
            // Changing only the direction also resets, because the remembered flag covers a single
            // direction.
            if (string.IsNullOrEmpty(locId) || locId != this.locId || this.type != type)
            {
                Reset();
                this.locId = locId;
                this.type = type;
            }

        }

        /// <summary>
        /// 重置
        /// </summary>
        protected virtual void Reset()
        {
            isInvMoving = null;
        }

        /// <summary>
        /// 获取当前库位移库状态
        /// </summary>
        public virtual bool IsInvMoving()
        {
            if (isInvMoving == null && !string.IsNullOrEmpty(locId))
                isInvMoving = GetInvMoving(locId)[locId][type.Ordinal()];
            return isInvMoving ?? false;
        }

        /// <summary>
        /// 获取库位移库状态
        /// </summary>
        protected Dictionary<string, IList<bool>> GetInvMoving(params string[] locIds)
        {
            var dic = new Dictionary<string, IList<bool>>();
            int[] status = new int[] { InvMove.New, InvMove.PartConfirmed };
            // A location matches whether it appears as the source (LOC) or the destination
            // (TO_LOC) of a detail row.
            var query = repo.GetQueryableByQuery<inv_move_pick_detail>(n => (locIds.Contains(n.LOC) || locIds.Contains(n.TO_LOC))
                                                                            && status.Contains(n.MOVE_STATUS_SC), false);
            // Distinct source/destination pairs are fetched, then split into a set of sources and
            // a set of destinations.
            var lst = query.GroupBy(n => new { n.LOC, n.TO_LOC }).Select(n => new { n.Key.LOC, n.Key.TO_LOC }).ToList();
            var fromLocs = lst.Select(n => n.LOC).Distinct().ToArray();
            var toLocs = lst.Select(n => n.TO_LOC).Distinct().ToArray();
            foreach (var loc in locIds)
            {
                if (!dic.ContainsKey(loc))
                    dic.Add(loc, new bool[2]);
                if (fromLocs.Contains(loc))
                    dic[loc][LocMovingType.From.Ordinal()] = true;
                if (toLocs.Contains(loc))
                    dic[loc][LocMovingType.To.Ordinal()] = true;
            }
            return dic;
        }
    }

    /// <summary>
    /// 缓存当前库位移库状态
    /// </summary>
    public class CacheLocInvMovingRelatedData : LocInvMovingRelatedData
    {
        public CacheLocInvMovingRelatedData(CrudRepositoryBase repo) : base(repo)
        {
            locInvMoveInfo = new Dictionary<string, IList<bool>>();
        }

        /// <summary>
        /// Location → both direction flags; entries are never removed.
        /// </summary>
        private Dictionary<string, IList<bool>> locInvMoveInfo;

        /// <summary>
        /// 填充库位
        /// </summary>
        public void Fill(List<string> locIds)
        {
            if (StringHelper.IsEmpty(locIds))
                return;
            // Locations already cached are skipped, so each one is queried at most once per
            // instance.
            var ids = locInvMoveInfo.Keys.ToList();
            var notIds = locIds.Where(w => !ids.Contains(w)).ToArray();//未缓存住的
            foreach (var item in GetInvMoving(notIds))
            {
                locInvMoveInfo.Add(item.Key, item.Value);
            }
        }

        /// <summary>
        /// 类型库位移库状态
        /// </summary>
        public override bool IsInvMoving()
        {
            if (!IsRegister) return false;
            if (!locInvMoveInfo.ContainsKey(locId))
                locInvMoveInfo.Add(locId, GetInvMoving(locId)[locId]);
            return locInvMoveInfo[locId][type.Ordinal()];
        }
    }
}
