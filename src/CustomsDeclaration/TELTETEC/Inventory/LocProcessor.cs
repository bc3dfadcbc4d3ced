/*
 * Checks target storage locations before pallets are placed in them. Init records the location ids
 * and primes CacheLocationData for them. When inventory loading is requested and
 * LpnPositionValidation.IsCheckLpnPosition is on, Init also loads the pallets with available stock
 * in those locations, grouped by location. CheckLocIsAvailable validates each stored location
 * through LocationService. CheckLocPositionIsExists rejects a set of pallet positions that repeats
 * a position or hits one already held by stock in that location.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO.CustomsDeclaration.TELTETEC;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.LocationManage;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.TELTETEC.Inventory
{
    public class LocProcessor
    {
        private CacheLocationData _locationData;
        private LocationService _locService;
        private CrudRepositoryBase _repo;
        private LpnPositionValidation _lpnPositionValidation;
        private List<string> _locIds;
        private Dictionary<string, List<LocLpnInfo>> _locLpnInfoDic;
        private readonly string GetLocLpnInfoSql = "SELECT vinventory.LOC,lpn.LPN_ID,lpn.PALLET_POSITION,lpn.LENGTH,lpn.WIDTH,lpn.HEIGHT FROM vinventory JOIN lpn ON vinventory.LPN_ID = lpn.LPN_ID WHERE vinventory.LOC IN ('{0}') AND vinventory.AVAILABLE_QTY > 0";

        public LocProcessor(
            CacheLocationData locationData, 
            LocationService locService,
            CrudRepositoryBase repo,
            LpnPositionValidation lpnPositionValidation)
        {
            _locationData = locationData;
            _locService = locService;
            _repo = repo;
            _lpnPositionValidation = lpnPositionValidation;
        }

        public void Init(List<string> locIds, bool isLoadInv = true)
        {
            _locIds = locIds;
            _locationData.Init(locIds);
            if (!isLoadInv || !_lpnPositionValidation.IsCheckLpnPosition)
            {
                return;
            }
            // The ids go into the IN list as quoted literals, so backslashes are doubled and then
            // single quotes are doubled. A'1 becomes A''1, and after the join the list reads IN
            // ('L1','L2').
            var escapedLocIds = locIds.Select(x => x?.Replace("\\", "\\\\").Replace("'", "''"));
            _locLpnInfoDic = _repo.SqlQuery<LocLpnInfo>(string.Format(GetLocLpnInfoSql, string.Join("','", escapedLocIds)), null)
                .GroupBy(x => x.LOC).ToDictionary(x => x.Key, y => y.ToList());
        }

        public void CheckLocIsAvailable()
        {
            foreach (var locId in _locIds)
            {
                // One LocationService instance is reused, so SetParam must come before each
                // CheckIsValidLoc call.
                _locService.SetParam(locId, _locationData);
                _locService.CheckIsValidLoc();
            }
        }

        public void CheckLocPositionIsExists(string locId, List<LpnPosition> positions)
        {
            // With no loaded stock for the location there is nothing to clash with, so the whole
            // check, including the duplicate test, is skipped.
            if (_locLpnInfoDic.IsEmpty() || !_locLpnInfoDic.ContainsKey(locId))
            {
                return;
            }
            // Positions A, A, B yield [A], and the request is rejected before any stock is
            // compared.
            var deplicatePositions = positions.Select(x => x.POSITION)
                .GroupBy(x => x).Where(x => x.Count() > 1).Select(x => x.FirstOrDefault()).ToList();
            if (!deplicatePositions.IsEmpty())
            {
                throw new BusinessException(C.R($"货位【{locId}】角层信息【{deplicatePositions.Plain()}】重复"));
            }
            var lpnPositions = positions.Select(x => x.POSITION).ToList();
            // Any requested position that equals the PALLET_POSITION of stock already in the
            // location is reported.
            var existLpns = _locLpnInfoDic[locId].Where(x => lpnPositions.Contains(x.PALLET_POSITION))
                .Select(x => x.PALLET_POSITION).ToList();
            if (!existLpns.IsEmpty())
            {
                throw new BusinessException(C.R($"货位【{locId}】角层信息【{existLpns.Plain()}】已存在库存"));
            }
        }
    }
}
