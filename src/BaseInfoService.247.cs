/*
 * Builds outbound wave query results for shipping: one method keeps only waves that still have
 * picked goods not fully packed into shipping containers, the other sums a wave's pick quantities
 * per customer and SKU. Both start from other queries on the same service, narrow the data by the
 * user's "PK" licence, and then merge pick rows with summed shipping container quantities. In the
 * first method, licence zone ids shape the SQL, and pick totals decide which waves are dropped. In
 * the second, rows are built per shipping order and pick, then folded into one row per customer
 * and SKU.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Rule;
using SCM.WMS7.DTO.Rule.Shipping;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.Api;
using SCM.WMS7.Service.IService.Outbound;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        public List<WaveQueryWithContainerDTO> SearchShippingWaveWithContainer(SearchParameters searchParameters)
        {
            // Starts from the plain wave search, copied into DTOs that can carry pack lists; when
            // no wave matches, the empty list is returned as is.
            var result = WmsAutoMapper.Mapper.Map<List<WaveQueryDTO>, List<WaveQueryWithContainerDTO>>(SearchShippingWave(searchParameters));
            var shippingContainerService = new ShippingContainerService(unity);
            var wave_ids = result.Select(n => n.WAVE_ID).ToList();

            if (wave_ids.Count > 0)
            {
                var cl = CommonMethod.BuildSearchParameters(99999, new ConditionItem()
                {
                    Field = "WAVE_ID",
                    Method = QueryMethod.IN,
                    Value = wave_ids
                });
                var lisenceAreaZloneData = UserLisenceMethod.GetUserLisence("PK", unity, unity.Resolve<SCM.RoleManage.DTO.WHConfigQueryDTO>());
                // Zone ids come from every licence entry and are de-duplicated, so the SQL gets
                // each zone only once; if the user has no licence data the list stays empty.
                var zoneIds = new List<string>();
                if (lisenceAreaZloneData != null && lisenceAreaZloneData.Any())
                {
                    lisenceAreaZloneData.ForEach(f => zoneIds.AddRange(f.ZONE_IDS));
                    zoneIds = zoneIds.Distinct().ToList();
                }
                var unt = unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
                var repository = unity.Resolve<WMSCrudRepository>();
                var sql = DBSql.GetWaveContainerDetailPackSql(zoneIds);
                // One row per pick of the listed waves, carrying WAVE_ID, PICK_ID, CUSTOMER_ID and
                // PICKED_QTY; the zone ids are passed both to build the SQL and as its parameter.
                var containerQty= repository.SqlQueryByParams<WaveShippingContainerPackDTO>(sql, wave_ids, "StorageLoc", zoneIds);
                if (containerQty.Count > 0)
                {
                    var pickIds = containerQty.Select(n => n.PICK_ID).ToArray();
                    // Sums SCONTAINER_QTY over all shipping container detail rows of each pick, so
                    // a pick split across several containers gets one total.
                    var containerGroup = repository.GetQueryableByQuery<shipping_container_detail>(n =>
                         pickIds.Contains(n.PICK_ID), false).GroupBy(n => n.PICK_ID).Select(n => new
                         {
                             n.Key,
                             SCONTAINER_QTY = n.Sum(m => m.SCONTAINER_QTY)
                         }).ToList();
                    foreach (var item in containerGroup)
                    {
                        // Only the first pack row with this PICK_ID gets the total; any later row
                        // for the same pick keeps its queried quantity.
                        var detail = containerQty.FirstOrDefault(n => n.PICK_ID == item.Key);
                        if (detail != null)
                        {
                            detail.SCONTAINER_QTY = item.SCONTAINER_QTY;
                            // A pick whose packed total equals its picked quantity needs no more
                            // packing and is dropped. For example, picked 10 and packed 4 + 6 = 10
                            // removes the row, while packed 4 leaves it in with SCONTAINER_QTY 4.
                            if (detail.SCONTAINER_QTY == detail.PICKED_QTY)
                                containerQty.Remove(detail);
                        }
                    }
                }

                var removeData = new List<WaveQueryWithContainerDTO>();
                foreach (var item in result)
                {
                    var waveShippingContainerPackList = containerQty.Where(n => n.WAVE_ID == item.WAVE_ID).ToList();
                   
                    // A wave with no pack rows left has nothing to pack and is taken out of the
                    // result.
                    if (waveShippingContainerPackList.Count == 0)
                    {
                       
                        removeData.Add(item);
                        continue;
                    }
                    item.WAVE_SHIPPING_CONTAINER_PACK_LIST = waveShippingContainerPackList;
                    // The wave's customers are listed once each, taken from its remaining pack
                    // rows.
                    item.CUSTOMER_ID_LIST = waveShippingContainerPackList.Select(n => n.CUSTOMER_ID).Distinct().ToList();
                }
                if (removeData.Count > 0)
                {
                    // Removal happens after the loop because the list can't be changed while it is
                    // being enumerated.
                    result.RemoveAll(n => removeData.Contains(n));
                }
            }
            return result;
        }

        /// <summary>
        /// 查找波次某个出库单下，对应的SKU信息，及SKU对应的拣货量
        /// </summary>
        /// <param name="waveId"></param>
        /// <param name="skuId"></param>  可在条件下指定skuID
        /// <param name="tolpnId"></param>  可在条件下指定thlpnId
        /// <param name="includeShippingContainerQty"></param> 是否包括拣货装箱信息
        /// <param name="pageInfo"></param>
        /// <returns></returns>
        public List<ShippingWaveSkuDetailDTO> SearchShippingPickDetailsByWaveToCustomer(string waveId,
            string skuId, string tolpnId, bool includeShippingContainerQty,  PageInfo pageInfo)
        {
            var list = new List<ShippingWaveSkuDetailDTO>();
            // The wave's detail rows are its shipping orders and supply the customer and owner
            // data for each pick.
            var waveShippingOrders = unity.Resolve<IShippingWaveService>().GetDetails(waveId);
            var shippingOrderIds = waveShippingOrders.Select(n => n.SHIPPING_ORDER_ID).ToList();

            var lisenceShippingids = UserLisenceMethod.RenUserLisenceKeyID<wave_detail>(
                 "PK", unity.Resolve<SCM.RoleManage.DTO.WHConfigQueryDTO>());
            if (lisenceShippingids != null)
            {
                // When the licence returns key ids, only orders among them are queried; null means
                // no filter applies.
                shippingOrderIds = shippingOrderIds.Where(w => lisenceShippingids.Contains(w)).ToList();
            }

            var shippingService = unity.Resolve<IShippingService>();
           
            var conditions = new List<ConditionItem>(){new ConditionItem(){Field  = "SHIPPING_ORDER_ID",Method = QueryMethod.IN,Value = shippingOrderIds}};
            List<string> skuIdList = null;
            if (!string.IsNullOrEmpty(skuId))
            {
                string ownerId = null;
                if (waveShippingOrders.Count > 0)
                {
                   // The barcode lookup uses the owner of the first wave order, or null when the
                   // wave has no orders.
                   ownerId = waveShippingOrders.First().OWNER_ID;
                }
                //新增存储条码转物料编号的关系
                skuIdList= GetSkuIdBySkuBarcode(ownerId, skuId);
                    // The given value is first turned into SKU ids through the barcode relation,
                    // so either a SKU id or a barcode can select the picks.
                    conditions.Add(new ConditionItem() { Field = "SKU_ID", Method = QueryMethod.IN, Value = skuIdList });
            }
            if (!string.IsNullOrEmpty(tolpnId))
            {
                conditions.Add(new ConditionItem() { Field = "TO_LPN_ID", Value = tolpnId});
            }
            var pickList = shippingService.SearchPickDetails(CommonMethod.BuildSearchParameters(9999,
                conditions.ToArray()));

            // The wave orders are sorted by pageInfo here, and this order sets the order of the
            // detail rows and therefore of the grouped result.
            waveShippingOrders = CommonMethod.OrderByType<WaveDetailQueryDTO>(waveShippingOrders, pageInfo);
            List<ShippingContainerDetailQueryDTO> containerDetails = null;
            if (includeShippingContainerQty)
            {
                var pickIds = pickList.Select(n => n.PICK_ID).ToArray();
                // Container details are fetched once for all picks and matched in memory below,
                // instead of one query per pick.
                containerDetails = unity.Resolve<IShippingContainerService>().SearchDetail(
                    CommonMethod.BuildSearchParameters(9999, new ConditionItem()
                    {
                        Field = "PICK_ID",
                        Method = QueryMethod.IN,
                        Value = pickIds
                    }));
            }
            
            foreach (var shippingWaveOrder in waveShippingOrders)
            {
                // Each pick row is matched to its order to take the customer fields; picks of
                // orders removed by the licence filter were never queried.
                foreach (var shippingPickDetail in pickList.Where(n => n.SHIPPING_ORDER_ID ==
                                                                       shippingWaveOrder.SHIPPING_ORDER_ID))
                {
                    // Null quantities become 0 so the sums below stay numeric.
                    var detail = new ShippingWaveSkuDetailDTO()
                    {
                        CUSTOMER_ID = shippingWaveOrder.CUSTOMER_ID,
                        CUSTOMER_NAME = shippingWaveOrder.CUSTOMER_NAME,
                        SKU_ID = shippingPickDetail.SKU_ID,
                        SKU_NAME = shippingPickDetail.SKU_NAME,
                        PACK_ID = shippingPickDetail.PACK_ID,
                        PACK_QTY = shippingPickDetail.PACK_QTY ?? 0,
                        UOM_ID = shippingPickDetail.UOM_ID,
                        ALLOCATED_QTY = shippingPickDetail.ALLOCATED_QTY ?? 0,
                        PICKED_QTY = shippingPickDetail.PICKED_QTY ?? 0,
                        SHIPPED_QTY = shippingPickDetail.SHIPPED_QTY ?? 0,
                        PICK_ID = shippingPickDetail.PICK_ID,
                        OWNER_ID = shippingPickDetail.OWNER_ID,
                        SKU_OWNER_ID = shippingPickDetail.SKU_OWNER_ID
                    };
                    if (containerDetails != null)
                    {
                        // A pick's container quantity is the sum over all its container rows, with
                        // null counted as 0; it stays unset when container data was not requested.
                        detail.SCONTAINER_QTY = containerDetails
                            .Where(n => n.PICK_ID == shippingPickDetail.PICK_ID)
                            .Sum(n => n.SCONTAINER_QTY.GetValueOrDefault());
                    }
                    list.Add(detail);
                }
            }

            // LINQ GroupBy keeps the order in which keys first appear, so groups follow the sorted
            // order list.
            var gr = list.GroupBy(n => new { n.CUSTOMER_ID, n.SKU_ID });
            var result = new List<ShippingWaveSkuDetailDTO>();
            foreach (var item in gr)
            {
                // Name, pack and unit fields come from the group's first row, on the assumption
                // that they are equal across it.
                var detail = item.First();
                // Quantities are summed across the group. For example, customer C with SKU S on
                // picks P1 (allocated 5) and P2 (allocated 3) gives one row with ALLOCATED_QTY 8
                // and PICK_ID_LIST [P1, P2].
                var dto = new ShippingWaveSkuDetailDTO()
                {
                    OWNER_ID = detail.OWNER_ID,
                    SKU_OWNER_ID = detail.SKU_OWNER_ID,
                    CUSTOMER_ID = detail.CUSTOMER_ID,
                    CUSTOMER_NAME = detail.CUSTOMER_NAME,
                    SKU_ID = detail.SKU_ID,
                    SKU_NAME = detail.SKU_NAME,
                    PACK_ID = detail.PACK_ID,
                    PACK_QTY = detail.PACK_QTY,
                    UOM_ID = detail.UOM_ID,
                    ALLOCATED_QTY = item.Sum(n => n.ALLOCATED_QTY),
                    PICKED_QTY = item.Sum(n => n.PICKED_QTY),
                    SHIPPED_QTY = item.Sum(n => n.SHIPPED_QTY),
                    SCONTAINER_QTY = item.Sum(n => n.SCONTAINER_QTY),
                    PICK_ID_LIST = item.Select(n => n.PICK_ID).ToList()
                };
                result.Add(dto);
            }
            return result;
        }
    }
}
