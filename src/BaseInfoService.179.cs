/*
 * Returns one page of warehouse locations as DTOs, each enriched with a load factor, its zone
 * record and an area id. The method queries the page of locations, then their positive-quantity
 * inventory rows. From those it loads the matching SKUs and their pack details. The same inputs
 * feed two calculators in turn: a pallet one for rack-style location types and a flat one for flat
 * locations. Each calculator must be initialised before its Calculate calls. After the locations
 * are mapped to DTOs, zone data, area ids and the computed load factors are copied onto them by
 * ZONE_ID and LOC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ContractModel;
using Quantum.FrameWorkCore.DynamicSearch.Model;
using SCM.RoleManage.DTO;
using SCM.WMS7.BaseClass.BusinessModel;
using SCM.WMS7.DTO.Model;
using Quantum.FrameWorkCore.BaseClass.Proxy;
using Quantum.FrameWorkCore.BaseClass.BusinessContract;
using Dapper;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Enum;
using SCM.WMS7.Model.Models;
using WmsAutoMapper;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.LocationManage.CalculateLocationLoadFactor;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.ContextObject;
using SCM.WMS7.DTO.Const;
using SCM.WMS7.Service.ActionDispatcher;
using Newtonsoft.Json.Linq;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.SaveOrEdit;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Vmi;
using SCM.WMS7.Model.Models.StaticModel;
using SCM.Contract.Configration.IService;
using Quantum.Applications;
using SCM.WMS7.Service.LocationManage;
using SCM.WMS7.Service.LocationManage.LocationAllocationV2;
using SCM.WMS7.Service.AreaDispatcher;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.Model.Models.Extension;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IService.IBaseInfoService, IService.IInternalBaseInfoService
    {
        /// <summary>
        /// isFromSku is passed unchanged to both calculators' Init calls.
        /// </summary>
        public List<LocationQueryDTO> SearchLocationWithInvInfInfo(SearchParameters queryparameters, WHConfigQueryDTO wh, bool isFromSku = false)
        {
            List<LocationQueryDTO> data = new List<LocationQueryDTO>();

            // The container resolved from wh provides the repository and both calculators, so
            // every query below runs against that warehouse context.
            var wcontext = UnityTool.GetUnityContainer(ref wh);
            var crudrepositorybase = wcontext.Resolve<CrudRepositoryBase>();

            // When IsIngnoreUserArea is false, CommonMethod.SearchAddAuthAreaOrLoc is applied to
            // queryparameters before the page query.
            if (!IsIngnoreUserArea)
            {
                CommonMethod.SearchAddAuthAreaOrLoc<location>(queryparameters, wh);
            }

            var locations = crudrepositorybase.GetByPage<location>(queryparameters, "").ToList();
            var locs = locations.Select(n => n.LOC).ToArray();

            // Only inventory with INV_QTY above zero at locations on this page counts, so an empty
            // page or empty locations contribute no SKUs.
            var invs = crudrepositorybase.GetByQuery<inv_sku_loc>(n => locs.Contains(n.LOC) && n.INV_QTY > 0, true, true);

            List<sku> skus = new List<sku>();
            // SKUs are queried per owner because a SKU row matches on OWNER_ID and SKU_ID
            // together. Two owners sharing a SKU_ID yield two separate rows.
            foreach (var item in invs.GroupBy(n => n.SKU_OWNER_ID))
            {
                var skuIds = item.Select(n => n.SKU_ID).Distinct().ToArray();
                skus.AddRange(crudrepositorybase.GetByQuery<sku>(n => n.OWNER_ID == item.Key && skuIds.Contains(n.SKU_ID), true, true));
            }
            var packs = skus.Select(n => n.PACK_ID).Distinct().ToList();

            var packDetails = crudrepositorybase.GetByIDs<pack_detail>(n => n.PACK_ID, packs, true);

            // A location whose LOGIC_LOC is in neither this list nor flatLocation gets no
            // calculated load factor and keeps whatever LOAD_FACTOR the mapping gives it.
            var palletLocation = new string[]
            {
                LogicLocationType.PalletRack.ToString(),
                LogicLocationType.FlowRack.ToString(),
                LogicLocationType.DriveIn.ToString(),
                LogicLocationType.ASRS.ToString(),
                LogicLocationType.Single.ToString(),
                LogicLocationType.Double.ToString(),
                LogicLocationType.PushBack.ToString(),
            };
            var flatLocation = new string[]
            {
                LogicLocationType.Flat.ToString(),
            };

            // Dictionary.Add throws if the same location object is added twice.
            Dictionary<location, decimal> calculateResult = new Dictionary<location, decimal>();
            ICalculate invLocResultCache = wcontext.Resolve<PalletCalculate>();
            invLocResultCache.Init(skus, invs, packDetails, isFromSku);

            foreach (var item in locations.Where(_ => palletLocation.Contains(_.LOGIC_LOC)))
            {
                var loadFactor = invLocResultCache.Calculate(item);
                calculateResult.Add(item, loadFactor);
            }

            // The variable is reused for the flat calculator, which needs its own Init with the
            // same inputs before calculating.
            invLocResultCache = wcontext.Resolve<FlatCalculate>();

            var noPackData = locations.Where(_ => flatLocation.Contains(_.LOGIC_LOC)).ToList();
            invLocResultCache.Init(skus, invs, packDetails, isFromSku);
            foreach (var item in noPackData)
            {
                var loadFactor = invLocResultCache.Calculate(item);
                calculateResult.Add(item, loadFactor);
            }


            data = Mapper.Map<List<location>, List<LocationQueryDTO>>(locations);

            //将zone的负责人带过来
            var zoneids = data.Select(s => s.ZONE_ID).Distinct().ToList();
            var zones = Mapper.Map<List<zone>, List<ZoneQueryDTO>>(crudrepositorybase.GetByQuery<zone>(q => zoneids.Contains(q.ZONE_ID), true, false));
            foreach (var item in data)
            {
                // ZONE_INFO is null when no zone row matches the location's ZONE_ID.
                item.ZONE_INFO = zones.FirstOrDefault(f => f.ZONE_ID == item.ZONE_ID);

            }


            //向data里赋值
            var areaDetails = crudrepositorybase.GetByQuery<area_detail>(n => zoneids.Contains(n.ZONE_ID), true, false);
            foreach (var item in data.GroupBy(n => n.ZONE_ID))
            {
                // If a zone has several area_detail rows, the first one returned sets AREA_ID for
                // every location in that zone. If it has none, AREA_ID is null.
                var areaId = areaDetails.FirstOrDefault(n => n.ZONE_ID == item.Key)?.AREA_ID;
                item.ForEach(n => n.AREA_ID = areaId);
            }

            foreach (var item in calculateResult)
            {
                // Results are matched back by LOC, so if two rows on the page shared a LOC, both
                // values would be written to the first matching DTO.
                var v = data.FirstOrDefault(n => n.LOC == item.Key.LOC);
                v.LOAD_FACTOR = item.Value;
            }

            return data;
        }
    }
}
