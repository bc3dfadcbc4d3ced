/*
 * Three wave queries for shipping stockup and picking, all part of BaseInfoService.
 * SearchShippingWaveStockupDetails first checks that the wave exists in an allowed status. It then
 * loads stockup details and adds logical locations. Next it narrows or orders the details by
 * location, attaches detail UDFs, maps them to DTOs and fills in UOM names and pack data.
 * SearchShippingWaveStockupDetailSummary reuses that list and totals its quantities in pack units.
 * SearchShippingWaveAllocatedPickDetailGroupLocAndLpn groups the allocated pick details of the
 * wave's active orders by owner, SKU, location and LPN, and adds inventory totals. Each method
 * resolves its collaborating services from unity when it is called.
 */
using AutoMapper;
using AutoMapper.Internal;
using Dapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Provider;
using Quantum.Infrastructure;
using SCM.Contract.Common;
using SCM.RoleManage.DTO;
using SCM.RoleManage.Service.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.InAdvice;
using SCM.WMS7.Service.ServiceImplement;
using SCM.WMS7.Service.ServiceImplement.SysSetup;
using Panda.DynamicWebApi.Attributes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using LinqKit;
using SCM.WMS7.Model;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using Dapper.MicroORM;
using SCM.WMS7.DTO.CommonEnumerate;
using Quantum.Applications;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        public List<ShippingStockupDetailSkuDTO> SearchShippingWaveStockupDetails(string waveId, string areaId, string customerId, string skuId, bool? isWeighted, List<string> locUsages, string startLoc, string packLevel, string shippingContainerId, string picktype = "", List<string>? waveStatus = null, string? lpn = null, string? stockupMode = null, bool shippingContainerMustGen = true, string? zoneid = null, List<int>? stockupStatus = null, string? nowLoc = null, string? sortField = null)
        {
            // An empty or missing status list is replaced by the working statuses, so waves in any
            // status not listed here are not found.
            if (waveStatus == null || waveStatus.Count == 0)
            {
                waveStatus = new List<string>() { WaveStatus.New.ToString(), WaveStatus.PartAllocated.ToString(), WaveStatus.Allocated.ToString(), WaveStatus.PartPicked.ToString(), WaveStatus.PartStockup.ToString(), WaveStatus.Stockup.ToString(), WaveStatus.PartShipped.ToString() };
            }
            // The wave must match the id and one of the statuses. Unless exactly one wave comes
            // back, the method falls through and returns an empty list.
            var queryWave = SearchShippingWave(CommonMethod.BuildSearchParameters(1, new ConditionItem() { Field = "WAVE_ID", Value = waveId }, new ConditionItem() { Field = "WAVE_STATUS_SC", Method = QueryMethod.IN, Value = waveStatus.ToArray() }));
            if (queryWave.Count == 1)
            {
                if (!string.IsNullOrEmpty(skuId))
                {
                    // The scanned value may be a barcode, so it is converted to a SKU id using the
                    // owner of the wave that was found.
                    skuId = CommonMethod.GetSkuIDBySkuBarcode("WAVE", waveId, queryWave.FirstOrDefault().OWNER_ID, skuId);
                }
                var query = GetShippingStockupDetails(waveId, areaId, customerId, skuId, isWeighted, locUsages, shippingContainerId, picktype, lpn, stockupMode, null, null, zoneid, stockupStatus);
                if (shippingContainerMustGen)
                {
                    // When a container id is given but no such container exists, the details are
                    // dropped and the method returns an empty list. Passing
                    // shippingContainerMustGen as false skips this check.
                    if (!string.IsNullOrEmpty(shippingContainerId) && SearchShippingContainer(null, shippingContainerId, false) == null)
                    {
                        query.Clear();
                    }
                }
                if (query.Count > 0)
                {
                    ILocationService locationService = unity.Resolve<ILocationService>();
                    List<string> locs = query.Select(n => n.LOC).Distinct().ToList();
                    // Logical locations are fetched in a single call for the distinct locations in
                    // the result, not once per detail.
                    List<LocationQueryDTO> logicLoclist = locationService.GetLocationDtoList(areaId, zoneid, locs);//逻辑库位
                    foreach (ShippingStockupDetailQueryDTO stockupDetail in query)
                    {
                        LocationQueryDTO? loc = logicLoclist.FirstOrDefault(n => n.LOC == stockupDetail.LOC);
                        // The detail keeps its existing PK_LOGICAL_LOC unless a matching location
                        // with a non-empty value is found.
                        if (loc != null && !string.IsNullOrEmpty(loc.PK_LOGICAL_LOC))
                        {
                            stockupDetail.PK_LOGICAL_LOC = loc.PK_LOGICAL_LOC;
                        }
                    }
                    // nowLoc is only used when no startLoc is given. For example, with nowLoc
                    // "A-01": if some details are at A-01, only those are kept; otherwise A-01
                    // becomes the starting point for sorting.
                    if (string.IsNullOrEmpty(startLoc) && !string.IsNullOrEmpty(nowLoc))
                    {
                        if (query.Any(a => a.LOC == nowLoc))
                        {
                            query = query.Where(w => w.LOC == nowLoc).ToList();
                        }
                        else
                        {
                            startLoc = nowLoc;
                        }
                    }
                    // The sorted order carries through the mapping into the returned DTO list.
                    query = SortShippingStockupDetails(query, startLoc, sortField);

                    var crudSingle = unity.Resolve<CrudRepositoryBase>();
                    var orderIds = query.Select(x => x.SHIPPING_ORDER_ID).Distinct();
                    // UDF rows for every shipping order in the result are read in a single query
                    // and then matched to the details.
                    var shippingDetailUdfs = crudSingle.GetByQuery<shipping_detail_udf>(x => orderIds.Contains(x.SHIPPING_ORDER_ID));
                    SetDetailUdf(query, shippingDetailUdfs);
                    //结果转换
                    List<ShippingStockupDetailSkuDTO> shippingStockupPickDetailInfoList = WmsAutoMapper.Mapper.Map<List<ShippingStockupDetailSkuDTO>>(query);

                    // UOM names are loaded in one query. A DTO whose UOM has no match gets a null
                    // UOM_NAME.
                    var uomids = shippingStockupPickDetailInfoList.Select(s => s.UOM_ID).Distinct().ToList();
                    var uomDatas = crudSingle.GetByQuery<SCM.WMS7.Model.Models.uom>(q => uomids.Contains(q.UOM_ID), true, true);
                    shippingStockupPickDetailInfoList.ForEach(f => f.UOM_NAME = uomDatas.FirstOrDefault(f1 => f1.UOM_ID == f.UOM_ID)?.UOM_NAME);

                    //可以对结果做最终的sku包装处理
                    if (!StringHelper.IsEmpty(shippingStockupPickDetailInfoList) && shippingStockupPickDetailInfoList.Count() > 0)
                    {
                        var skuIds = shippingStockupPickDetailInfoList.Select(n => n.SKU_ID).Distinct().ToList();
                        // SKUs are loaded only for the owner of the first detail. A DTO with a
                        // different owner matches no SKU and keeps the UOM and pack values it got
                        // from mapping.
                        var ownerId = query.First().SKU_OWNER_ID;
                        var skus = _skuCrud.GetByQuery(n => n.OWNER_ID == ownerId && skuIds.Contains(n.SKU_ID));

                        var skuPackService = unity.Resolve<ISkuPackService>();
                        foreach (ShippingStockupDetailSkuDTO stockupSkuDetail in shippingStockupPickDetailInfoList)
                        {
                            sku? sku = skus.FirstOrDefault(n => stockupSkuDetail.OWNER_ID == n.OWNER_ID && stockupSkuDetail.SKU_ID == n.SKU_ID);
                            if (sku != null)
                            {
                                skuPackService.SetData(sku);
                                pack_detail resultPack = null;
                                // With no packLevel, the each (EA) pack is used. The chosen pack's
                                // UOM and quantity replace the mapped values, so later quantities
                                // are read against that pack.
                                if (string.IsNullOrEmpty(packLevel))
                                {
                                    resultPack = skuPackService.EAPack;
                                }
                                else
                                {
                                    resultPack = skuPackService.GetPack(packLevel);
                                }
                                stockupSkuDetail.UOM_ID = resultPack.UOM_ID;
                                // A pack with no quantity gives PACK_QTY 0.
                                stockupSkuDetail.PACK_QTY = resultPack.PACK_QTY ?? 0;
                                stockupSkuDetail.SKU_NAME = sku.SKU_NAME;
                                stockupSkuDetail.PACK_ID = sku.PACK_ID;

                            }
                        }
                    }

                    return shippingStockupPickDetailInfoList;
                }
            }
            return new List<ShippingStockupDetailSkuDTO>();
        }
        public ShippingStockupDetailSummaryDTO SearchShippingWaveStockupDetailSummary(string waveId, string areaId, string customerId, string skuId, bool? isWeighted, List<string> locUsages, string startLoc, string packLevel, string shippingContainerId, string picktype, string? zoneid)
        {
            // Statuses, LPN and stockup mode are passed as null, so the default status list
            // applies and the container must exist.
            var list = SearchShippingWaveStockupDetails(waveId, areaId, customerId, skuId, isWeighted, locUsages, startLoc, packLevel, shippingContainerId, picktype, null, null, null, true, zoneid, null);
            // Totals are in pack units, with a null quantity counted as 0. For example,
            // STOCKUP_QTY 24 with PACK_QTY 12 adds 2 to the stockup total.
            return new ShippingStockupDetailSummaryDTO()
            {
                TOTAL_STOCKUP_QTY = list.Sum(n => (n.STOCKUP_QTY ?? 0) / n.PACK_QTY),
                TOTAL_PICKED_QTY = list.Sum(n => (n.PICKED_QTY ?? 0) / n.PACK_QTY)
            };
        }
        /// <summary>
        /// Builds one summary per owner, SKU, location and LPN from the wave's allocated pick
        /// details. Each summary holds the allocated total, the matching inventory quantity and the
        /// pick ids. The result is empty when the wave does not resolve to exactly one record or
        /// has no qualifying orders.
        /// </summary>
        public List<ShippingWavePickDetailSummaryDTO> SearchShippingWaveAllocatedPickDetailGroupLocAndLpn(string waveId, List<string> excludeLocs, string sortfield)
        {
            List<ShippingWavePickDetailSummaryDTO> shippingPickDetailSummaryDTOs = new List<ShippingWavePickDetailSummaryDTO>();
            IShippingWaveService shippingWaveService = unity.Resolve<IShippingWaveService>();
            IShippingService shippingService = unity.Resolve<IShippingService>();
            var crudSingle = unity.Resolve<CrudRepositoryBase>();
            List<WaveQueryDTO> waveList = shippingWaveService.Search(CommonMethod.BuildSearchParameters(1, new ConditionItem() { Field = "WAVE_ID", Value = waveId }));
            if (waveList.Count == 1)
            {
                WaveQueryDTO waveModel = waveList.First();
                // Orders of the wave are kept unless their status is New, Cancelled or Closed.
                // Only the ids of these orders are used afterwards.
                var shippingods = shippingService.Search(CommonMethod.BuildSearchParameters(9999, new ConditionItem() { Field = "WAVE_ID", Value = waveId }, new ConditionItem() { Field = "ORDER_STATUS_SC", Value = new int[] { OrderStatus.New, (int)CommonStatus.Cancelled, (int)CommonStatus.Closed }, Method = QueryMethod.NOTIN }));
                List<string> shippingOrderIds = shippingods.Select(n => n.SHIPPING_ORDER_ID).ToList();
                if (shippingOrderIds.Count > 0)
                {
                    if (excludeLocs == null)
                    {
                        excludeLocs = new List<string>();
                    }
                    // Pick rows qualify when they still have allocated quantity, are not at an
                    // excluded location, and do not have PICK_UDF1 set to "Y".
                    var pickDetails = crudSingle.GetByQuery<shipping_pick_detail>(n => n.ALLOCATED_QTY > 0 && shippingOrderIds.Contains(n.SHIPPING_ORDER_ID) && !excludeLocs.Contains(n.LOC) && (string.IsNullOrEmpty(n.PICK_UDF1) || n.PICK_UDF1 != "Y"));
                    if (pickDetails.Any() && !string.IsNullOrEmpty(sortfield))
                    {
                        // The string overload of OrderBy sorts by the named field. GroupBy then
                        // keeps groups in the order their first rows appear, so the summaries
                        // follow this sort.
                        pickDetails = pickDetails.OrderBy(sortfield).ToList();
                    }
                    // LPN ids are de-duplicated, and those that are empty after GetRealString are
                    // dropped before the inventory lookup.
                    List<string> lpns = pickDetails.Select(n => n.LPN_ID).Distinct().Where(n => !string.IsNullOrEmpty(CommonMethod.GetRealString(n))).ToList();
                    List<vinventory> inventoryDetails = crudSingle.GetByQuery<vinventory>(n => lpns.Contains(n.LPN_ID));
                    // For example, three pick rows for the same owner, SKU, location and LPN with
                    // allocated quantities 5, 3 and 2 become one summary with TOTAL_ALLOCATED_QTY
                    // 10 and three pick ids.
                    foreach (var group in pickDetails.GroupBy(n => new { n.OWNER_ID, n.SKU_ID, n.LOC, n.LPN_ID }))
                    {
                        // Descriptive fields such as SKU name, pack and UOMs come from the group's
                        // first row.
                        var firstData = group.First();
                        // Available quantity adds up INV_QTY over the loaded inventory rows that
                        // match all four group keys, and is 0 when no row matches.
                        var invQuery = inventoryDetails.Where(n => n.OWNER_ID == group.Key.OWNER_ID && n.SKU_ID == group.Key.SKU_ID && n.LOC == group.Key.LOC && n.LPN_ID == group.Key.LPN_ID);
                        shippingPickDetailSummaryDTOs.Add(new ShippingWavePickDetailSummaryDTO()
                        {
                            WAVE_ID = waveModel.WAVE_ID,
                            OWNER_ID = group.Key.OWNER_ID,
                            SKU_ID = group.Key.SKU_ID,
                            SKU_NAME = firstData.SKU_NAME,
                            LOC = group.Key.LOC,
                            LPN_ID = group.Key.LPN_ID,
                            PACK_ID = firstData.PACK_ID,
                            PACK_QTY = firstData.PACK_QTY ?? 0,
                            UOM_ID = firstData.UOM_ID,
                            EA_UOM_ID = firstData.EA_UOM_ID,
                            TOTAL_ALLOCATED_QTY = group.Sum(n => n.ALLOCATED_QTY ?? 0),
                            TOTAL_AVAILABLE_QTY = invQuery.Sum(n => n.INV_QTY),
                            PICK_ID_LIST = group.Select(n => n.PICK_ID).ToList()
                        });
                    }
                }
            }
            return shippingPickDetailSummaryDTOs;
        }
    }
}
