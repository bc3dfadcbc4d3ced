using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    /// <summary>
    /// Caches lot_key_attribute rows keyed by KEY_LOT. A single lookup stores null when no row
    /// exists, so that key lot is not queried again.
    /// </summary>
    public class CacheKeyLotData
    {
        private readonly IWmsWorkContext _unity;
        private Dictionary<string, lot_key_attribute> _keyLots;

        public CacheKeyLotData(IWmsWorkContext unity)
        {
            _unity = unity;
        }

        private CrudRepositoryBase Repo => _unity.Resolve<CrudRepositoryBase>();

        /// <summary>
        /// Loads the key lots not cached yet.
        /// </summary>
        public void InitNew(List<string> keyLotIds)
        {
            if (_keyLots == null)
            {
                _keyLots = new Dictionary<string, lot_key_attribute>();
            }
            List<string> newIds = keyLotIds.Where(n => !string.IsNullOrEmpty(n) && !_keyLots.ContainsKey(n)).Distinct().ToList();
            if (newIds.Count == 0)
            {
                return;
            }
            foreach (var item in Repo.GetByQuery<lot_key_attribute>(n => newIds.Contains(n.KEY_LOT), true, true))
            {
                _keyLots[item.KEY_LOT] = item;
            }
        }

        /// <summary>
        /// The key lot row, from the cache or else the database.
        /// </summary>
        public lot_key_attribute GetKeyLot(string keyLot)
        {
            if (string.IsNullOrEmpty(keyLot)) { return null; }
            if (_keyLots == null) { _keyLots = new Dictionary<string, lot_key_attribute>(); }
            if (!_keyLots.ContainsKey(keyLot))
            {
                _keyLots.Add(keyLot, Repo.Get<lot_key_attribute>(n => n.KEY_LOT == keyLot, true));
            }
            return _keyLots[keyLot];
        }
    }
}
