/*
 * Holds per-instance, in-memory lookups of location rows by LOC code and of area-detail view rows
 * by zone and by area, so repeated calls within one unit of work avoid new queries. Each getter
 * checks its dictionary, queries the CRUD repository on a miss, then reads the dictionary again.
 * Nothing expires, so values stay as first loaded for the life of the instance, and nothing here
 * guards against concurrent use of the plain dictionaries.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ObjectMapping;
using SCM.Contract.Log;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Inventory;
using SCM.WMS7.DTO.InventoryPackage;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;


namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 定义操作缓存库存类
    /// </summary>
    public class CacheLocInfo
    {
        /// <summary>
        /// 当前上下文承载
        /// </summary>
        private readonly IWmsWorkContext _unity;
        private readonly CrudRepositoryBase _crud;
        private Dictionary<string, location> _locDic;
        private Dictionary<string, v_area_detail_distinct> _areaDetailByZoneDic;
        private Dictionary<string, List<v_area_detail_distinct>> _areaDetailByAreaDic;

        /// <summary>
        /// A cache over the current work context.
        /// </summary>
        public CacheLocInfo() : this(QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>())
        {
        }

        public CacheLocInfo(IWmsWorkContext unity)
        {
            _unity = unity;
            // The repository comes from the context given at construction, so every query from
            // this cache runs through that context.
            _crud = unity.Resolve<CrudRepositoryBase>();
            _locDic = new Dictionary<string, location>();
            _areaDetailByZoneDic = new Dictionary<string, v_area_detail_distinct>();
            _areaDetailByAreaDic = new Dictionary<string, List<v_area_detail_distinct>>();
        }

        public location GetLoc(string locid)
        {
            // A code with no matching row is not stored, so each later lookup of that code queries
            // again and returns null.
            if (!_locDic.ContainsKey(locid))
            {
                SetLoc(new List<string> { locid });
            }
            if (_locDic.ContainsKey(locid))
            {
                return _locDic[locid];
            }
            return null;
        }

        public void SetLoc(List<string> Locs)
        {
            // Passing several codes at once loads them in one query. Codes already cached are
            // skipped and keep their earlier row.
            var locS = _crud.GetByQuery<location>(q => Locs.Contains(q.LOC), true);
            foreach (var item in locS)
            {
                if (!_locDic.ContainsKey(item.LOC))
                {
                    _locDic.Add(item.LOC, item);
                    //控制缓存大小
                    if (_locDic.Count > 1000)
                    {
                        // Once the count passes 1000, one entry is dropped: the first key
                        // enumerated that is not the one just added. This keeps the size at 1000.
                        _locDic.Remove(_locDic.Keys.First(k => k != item.LOC));
                    }
                }
            }
        }

        public v_area_detail_distinct GetVAreaDetail(string zoneId)
        {
            if (!_areaDetailByZoneDic.ContainsKey(zoneId))
            {
                // The query result is stored even when it is null, so each zone is queried at most
                // once per instance.
                _areaDetailByZoneDic.Add(zoneId, _crud.Get<v_area_detail_distinct>(q => q.ZONE_ID == zoneId, false));
            }
            if (_areaDetailByZoneDic.ContainsKey(zoneId))
            {
                return _areaDetailByZoneDic[zoneId];
            }
            return null;
        }

        public List<v_area_detail_distinct> GetVAreaDetails(string areaId)
        {
            if (!_areaDetailByAreaDic.ContainsKey(areaId))
            {
                // The asynchronous query is waited on synchronously with Result, so this call
                // blocks until the rows are loaded.
                _areaDetailByAreaDic.Add(areaId, _crud.GetByQueryAsync<v_area_detail_distinct>(q => q.AREA_ID == areaId, true, false).Result);
            }
            if (_areaDetailByAreaDic.ContainsKey(areaId))
            {
                return _areaDetailByAreaDic[areaId];
            }
            return null;
        }
    }

}
