/*
 * Keeps a dictionary from location id to a list of flags returned by the base class's
 * GetInvMoving, so a location loaded once is then read from memory. Fill preloads many ids in one
 * query, and IsInvMoving loads the registered id on a miss.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Enums;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Cache
{
    public class CacheLocInvMovingRelatedData : LocInvMovingRelatedData
    {
        public CacheLocInvMovingRelatedData(CrudRepositoryBase repo) : base(repo) { _locInvMoveInfo = new Dictionary<string, IList<bool>>(); }

        private Dictionary<string, IList<bool>> _locInvMoveInfo;

        public void Fill(List<string> locIds)
        {
            if (locIds.IsEmpty()) { return; }
            var ids = _locInvMoveInfo.Keys.ToList();
            var data = GetInvMoving(locIds.Where(w => !ids.Contains(w)).ToArray());
            foreach (var item in data)
            {
                _locInvMoveInfo.Add(item.Key, item.Value);
            }
        }
        public override bool IsInvMoving()
        {
            if (!IsRegister) return false;
            if (!_locInvMoveInfo.ContainsKey(locId))
            {
                _locInvMoveInfo.Add(locId, GetInvMoving(new string[] { locId })[locId]);
            }
            // The flag chosen is the one at the ordinal of type, so each cached list must hold an
            // entry for every ordinal used.
            return _locInvMoveInfo[locId][EnumExtensions.Ordinal(type)];
        }
    }
}
