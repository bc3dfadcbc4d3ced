/*
 * Caches lot_attribute rows, and optionally inv_lot rows, keyed by lot id, so lookups during one
 * operation query the database once per lot. Init or InitNew preload many ids in bulk, and
 * IncludeInvLot must be called first for inv_lot rows to be preloaded as well. Register sets a
 * current lot whose rows GetLot and GetInvLot memoize, while the overloads taking an id read the
 * same dictionaries without touching the registration. Any miss falls back to a single-row query
 * whose result is stored in the dictionary.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public class CacheLotData
    {
        private readonly IWmsWorkContext _unity;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public CacheLotData(IWmsWorkContext unity)
        {
            this._unity = unity;
            // The repository used by every query in this class is resolved from the work context
            // once, here.
            this._repo = unity.Resolve<CrudRepositoryBase>();
        }
        protected CrudRepositoryBase _repo;
        private DTO_LOGIN_USER_INFO _loginUser;

        private lot_attribute _lot;
        private inv_lot _invlot;
        private string _lotId;
        private Dictionary<string, lot_attribute> _lots;
        private Dictionary<string, inv_lot> _invLots;

        private bool _isIncludeInvLot = false;
        public void IncludeInvLot() { _isIncludeInvLot = true; }
        public bool IsRegistered { get { return !string.IsNullOrEmpty(_lotId); } }
        public void Init(IEnumerable<string> lotIds)
        {
            // Init replaces the lot dictionary, and also the inv_lot one when IncludeInvLot was
            // called, so rows cached earlier are dropped; ToDictionary throws if two rows share a
            // LOT. Ids with no row are left out, and they are queried one by one later.
            Init(_repo.GetByQuery<lot_attribute>(n => lotIds.Contains(n.LOT), true, false));
            if (_isIncludeInvLot)
            {
                _invLots = _repo.GetByQuery<inv_lot>(n => lotIds.Contains(n.LOT), true, false)
              .ToDictionary(n => n.LOT, n => n);
            }

        }
        public void Init(List<lot_attribute> lots)
        {
            _lots = lots.ToDictionary(n => n.LOT, n => n);
        }

        public void InitNew(List<string> lotIds)
        {
            if (_lots == null)
            {
                Init(_repo.GetByQuery<lot_attribute>(n => lotIds.Contains(n.LOT), true, false));
                InitInvLot(lotIds);
                return;
            }
            // After the first load only ids not yet cached are queried: with A cached, InitNew([A,
            // B]) fetches B alone. Ids with no lot_attribute row never enter _lots, so they are
            // queried again on each call.
            List<string> newLotIds = lotIds.Where(n => !_lots.ContainsKey(n)).ToList();
            if (newLotIds.Count > 0)
            {
                foreach (var item in _repo.GetByQuery<lot_attribute>(n => newLotIds.Contains(n.LOT), true, false))
                {
                    _lots.Add(item.LOT, item);
                }

                InitInvLot(newLotIds);
            }
        }

        private void InitInvLot(List<string> lotIds)
        {
            if (_isIncludeInvLot)
            {
                // The first load builds the map. Later loads add to it, replacing any entry
                // already cached for the same id.
                if (_invLots == null)
                {
                    _invLots = _repo.GetByQuery<inv_lot>(n => lotIds.Contains(n.LOT), true, false)
              .ToDictionary(n => n.LOT, n => n);
                    return;
                }
                foreach (var item in _repo.GetByQuery<inv_lot>(n => lotIds.Contains(n.LOT), true, false))
                {
                    _invLots[item.LOT] = item;
                }
            }
        }

        /// <summary>
        /// 注册当前最新批次编号
        /// </summary>
        /// <param name="newLotId"></param>
        public void Register(string newLotId)
        {
            // The memoized rows are cleared only when the id changes, so registering the same lot
            // again keeps them. Registering null or empty also clears them and leaves IsRegistered
            // false.
            if (string.IsNullOrEmpty(_lotId) || _lotId != newLotId)
            {
                _lotId = newLotId;
                _lot = null;
                _invlot = null;
            }
        }

        /// <summary>
        /// 获取批次属性，记得执行Regster
        /// </summary>

        public lot_attribute GetLot()
        {
            if (_lot != null) { return _lot; }
            if (IsRegistered)
            {
                if (_lots == null) { _lots = new Dictionary<string, lot_attribute>(); }
                if (!_lots.ContainsKey(_lotId))
                {
                    // Whatever the single-row query returns is stored under the id, so a later
                    // lookup of the same id skips the query, and IsRegisteredLot then reports the
                    // id as present.
                    _lots.Add(_lotId, _repo.Get<lot_attribute>(n => n.LOT == _lotId, false));
                }
                _lot = _lots[_lotId];
            }
            return _lot;
        }
        /// <summary>
        /// 获取批次属性
        /// </summary>
        /// <param name="lot"></param>
        /// <returns></returns>
        public lot_attribute GetLot(string lot)
        {
            if (string.IsNullOrEmpty(lot)) { return null; }
            if (_lots == null) { _lots = new Dictionary<string, lot_attribute>(); }
            if (!_lots.ContainsKey(lot))
            {
                _lots.Add(lot, _repo.Get<lot_attribute>(n => n.LOT == lot, false));
            }
            return _lots[lot];
        }

        public List<lot_attribute> GetAllLots()
        {
            // Returns null before anything has been loaded, and otherwise a new list copied from
            // the cache.
            return _lots?.Values?.ToList();
        }

        public List<string> GetAllLotIds()
        {
            return _lots?.Keys?.ToList();
        }

        public List<lot_attribute> GetLots(List<string> lotIds)
        {
            List<lot_attribute> list = new List<lot_attribute>();

            foreach (string item in lotIds)
            {
                // Each id is registered in turn, so after the loop the last id in lotIds stays
                // registered. Null results are skipped, and repeated ids give repeated entries.
                Register(item);
                var model = GetLot();
                if (model != null)
                {
                    list.Add(model);
                }
            }
            return list;
        }

        /// <summary>
        /// 获取库存批次属性
        /// </summary>
        /// <param name="lot"></param>
        /// <returns></returns>
        public inv_lot GetInvLot(string lot)
        {
            if (string.IsNullOrEmpty(lot)) { return null; }
            if (_invLots == null) { _invLots = new Dictionary<string, inv_lot>(); }
            if (!_invLots.ContainsKey(lot))
            {
                _invLots.Add(lot, _repo.Get<inv_lot>(n => n.LOT == lot, false));
            }
            return _invLots[lot];
        }
        public List<inv_lot> GetInvLots(List<string> lotIds)
        {
            List<inv_lot> list = new List<inv_lot>();

            foreach (string item in lotIds)
            {
                // As in GetLots, this leaves the last id registered.
                Register(item);
                var model = GetInvLot();
                if (model != null)
                {
                    list.Add(model);
                }
            }
            return list;
        }

        /// <summary>
        /// 获取库存批次属性
        /// </summary>
        /// <returns></returns>
        public inv_lot GetInvLot()
        {
            if (_invlot != null) { return _invlot; }
            if (IsRegistered)
            {
                if (_invLots == null) { _invLots = new Dictionary<string, inv_lot>(); }
                if (!_invLots.ContainsKey(_lotId))
                {
                    _invLots.Add(_lotId, _repo.Get<inv_lot>(n => n.LOT == _lotId, false));
                }
                _invlot = _invLots[_lotId];
            }
            return _invlot;
        }

        public bool IsRegisteredLot(string lotId)
        {
            return _lots != null && _lots.ContainsKey(lotId);
        }

        public bool IsRegisteredLots(IEnumerable<string> lotIds)
        {
            if (_lots == null) return false;
            // True when every id is cached, which includes an empty sequence once any load has
            // happened; false while nothing has been loaded.
            return !lotIds.Any(n => !_lots.ContainsKey(n));
        }
    }
}
