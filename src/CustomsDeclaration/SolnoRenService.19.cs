/*
 * Builds a list of shipped load orders for one carrier, with customer, warehouse, container and
 * per-item package details. Load IDs are narrowed first by actual ship date and an optional load
 * ID, then to the given carrier's shipping orders, and each load keeps only its lowest shipping
 * order ID. Containers, container lines and pick records for the remaining loads are fetched once.
 * Owners and SKUs go into CacheOwnerInfo, and each shipping order is then projected with its
 * load's containers grouped by container, owner and SKU. Any filter step that finds nothing
 * returns an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Newtonsoft.Json.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Framework.Utility;
using SCM.Configration.DTO.Query;
using SCM.RoleManage.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 报关
    /// </summary>
    public partial class SolnoRenService : BaseService
    {
        /// <summary>
        /// 第三方物流查询装车订单信息
        /// </summary>
        /// <returns></returns>
        public List<object> SearchLoadOrderInfoForThirdLogistics(string carrierId, string loadId, DateTime? beginShipDate, DateTime? endShipDate)
        {
            var shippingService = unity.Resolve<IShippingService>();
            List<WHConfigQueryDTO> whs;
            Dictionary<string, WareHouseQueryDTO> warehouseMap;

            //发货日期必须同时指定，且跨度不超过10天
            if (!beginShipDate.HasValue || !endShipDate.HasValue || (endShipDate.Value - beginShipDate.Value).Days > 10)
                return new List<object>();

            // The range guard uses TimeSpan.Days, so a span of 10.5 days gives Days = 10 and
            // passes, while a span of 11 days is rejected.
            var queryModel = new QueryModel();
            if (beginShipDate.HasValue)
                queryModel.Items.Add(new ConditionItem() { Field = "ACTUAL_SHIP_DATE", Method = QueryMethod.GreaterThanOrEqual, Value = beginShipDate.Value });
            if (endShipDate.HasValue)
                queryModel.Items.Add(new ConditionItem() { Field = "ACTUAL_SHIP_DATE", Method = QueryMethod.LessThanOrEqual, Value = endShipDate.Value });

            //装车ID搜索，根据发货日期过滤
            var loadIds = repo.GetQueryableByQuery<load_order>().Where(queryModel, "").Select(n => n.LOAD_ID).ToList();
            // No load shipped in the date window, so there is nothing to report.
            if (loadIds.Count == 0)
                return new List<object>();

            // A supplied load ID only narrows the list when that load shipped in the window. A
            // load outside the window gives an empty list and is not looked up directly.
            if (!string.IsNullOrEmpty(loadId))
            {
                if (loadIds == null || loadIds.Contains(loadId))
                    loadIds = new List<string> { loadId };
                else
                    return new List<object>();
            }

            // Distinct collapses a shipping order that appears on several detail rows.
            var shippingOrderIds = repo.GetQueryableByQuery<load_order_detail>(n => loadIds.Contains(n.LOAD_ID), false)
                .Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            if (shippingOrderIds.Count == 0)
                return new List<object>();

            // Keeps only the shipping orders whose CARRIER_ID equals carrierId. Loads with none of
            // them drop out at the regrouping below.
            var shippingInfo =
                shippingService.SearchVList(n => n.CARRIER_ID == carrierId && shippingOrderIds.Contains(n.SHIPPING_ORDER_ID));
            if (shippingInfo.Count == 0)
                return new List<object>();

            //根据出货单号搜索
            shippingOrderIds = shippingInfo.Select(n => n.SHIPPING_ORDER_ID).ToList();

            // Regrouping the detail rows by load, limited to this carrier's orders, lets one
            // shipping order stand for each load.
            var loadOrderDetailGroup = repo.GetQueryableByQuery<load_order_detail>(n => loadIds.Contains(n.LOAD_ID) && shippingOrderIds.Contains(n.SHIPPING_ORDER_ID), false).GroupBy(n => n.LOAD_ID);
            // Min picks each load's lowest SHIPPING_ORDER_ID. For example, a load holding carrier
            // orders S2 and S5 is reported once, under S2, and S5 is dropped.
            var loadFirstOrderIds = loadOrderDetailGroup.Select(n => new { LOAD_ID = n.Key, SHIPPING_ORDER_ID = n.Min(m => m.SHIPPING_ORDER_ID) }).ToList();
            shippingOrderIds = loadFirstOrderIds.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();

            // Trims shippingInfo to the representative orders, so the result has one entry per
            // representative order rather than one per carrier order.
            if (shippingInfo.Count != shippingOrderIds.Count)
            {
                shippingInfo.RemoveAll(n => !shippingOrderIds.Contains(n.SHIPPING_ORDER_ID));
            }

            if (shippingInfo.Count == 0)
                return new List<object>();

            // From here on loadIds holds only the loads that have at least one order of this
            // carrier.
            loadIds = loadFirstOrderIds.Select(n => n.LOAD_ID).ToList();

            //获取仓库信息
            GetWarehouseByOrder(shippingInfo, out warehouseMap, out whs);
           
            //查询装车单关联的容器信息
            var allContainers = repo.GetByQuery<shipping_container>(n => loadIds.Contains(n.LOAD_ID));
            // Container IDs across all remaining loads. The projection below reassigns
            // containerIds for each shipping order.
            var containerIds = allContainers.Select(n => n.SHIPPING_CONTAINER_ID).ToList();

            //根据容器单号、货主、货号分组统计实际包装件数
            var shippingContainerDetails = repo.GetByQuery<shipping_container_detail>(n => containerIds.Contains(n.SHIPPING_CONTAINER_ID));
            // Pick records are fetched once for every container line and matched by PICK_ID in
            // memory when Details is built.
            var pickIds = shippingContainerDetails.Select(n => n.PICK_ID).ToList();
            var picks = repo.GetQueryableByQuery<shipping_pick_detail>(n => pickIds.Contains(n.PICK_ID), false)
                .Select(n => new { n.PICK_ID, n.PACK_ID, n.EA_UOM_ID }).ToList();

            // Owner/SKU pairs grouped by owner. They are used only to load owners and SKUs into
            // the cache before GetSku reads them.
            var skuContainerGroup = shippingContainerDetails.Select(
                    n =>
                        new
                        {
                            n.OWNER_ID,
                            n.SKU_ID
                        })
                .GroupBy(n => n.OWNER_ID);
            var ownerInfo = unity.Resolve<CacheOwnerInfo>();
            //ps:遍历把所有货主丢缓存了
            ownerInfo.AddOwners(skuContainerGroup.Select(n => n.Key).ToArray());

            foreach (var list in skuContainerGroup)
            {
                // Each owner's SKU IDs are made distinct before they are added under that owner.
                var skuIds = list.Select(n => n.SKU_ID).Distinct().ToArray();
                ownerInfo.AddSkus(list.Key, skuIds);
            }

            //组合返回
            var result = shippingInfo.Select(n =>
            {
                // Select is lazy, so this body runs once per shipping order during the ToList at
                // the end, and that includes the reassignment of the loadId parameter. It finds
                // the load whose representative order is this one.
                loadId = loadFirstOrderIds.First(m => m.SHIPPING_ORDER_ID == n.SHIPPING_ORDER_ID).LOAD_ID;
                var containers = allContainers.Where(m => m.LOAD_ID == loadId).ToList();
                containerIds = containers.Select(m => m.SHIPPING_CONTAINER_ID).ToList();

                //按照容器单号、货主、货号分组统计实际包装件数
                var shippingContainerGroup = shippingContainerDetails.Where(m => containerIds.Contains(m.SHIPPING_CONTAINER_ID))
                    .GroupBy(m => new { m.SHIPPING_CONTAINER_ID, m.OWNER_ID, m.SKU_ID })
                    .OrderBy(m => m.Key.SHIPPING_CONTAINER_ID)
                    .ThenBy(m => m.Key.OWNER_ID)
                    .ThenBy(m => m.Key.SKU_ID)
                    .ToList();

                // The key built from SO_UDF6 and SO_UDF7 looks up the pre-warehouse in the map
                // filled by GetWarehouseByOrder. preWarehouse stays null, and so
                // PRE_WAREHOUSE_NAME is null, when the key is missing or the entry has no WH_GID.
                var unqiueKey = CommonMethod.GenerateUniqueKey(n.SO_UDF6, n.SO_UDF7);
                WHConfigQueryDTO preWarehouse = null;

                if (whs != null && warehouseMap.ContainsKey(unqiueKey))
                {
                    var whGid = warehouseMap[unqiueKey].WH_GID;

                    if (!string.IsNullOrEmpty(whGid))
                    {
                        preWarehouse = whs.FirstOrDefault(m => m.WH_GID == whGid);
                    }
                }

                // SO_UDF6 and SO_UDF7 pass through only for transfer orders, and other order types
                // get empty strings. CONTAINER_COUNT and TOTAL_GROSS_WGT cover every container of
                // the order's load.
                return new
                {
                    LOAD_ID = loadId,
                    n.ORDER_TYPE_SC,
                    n.SO_UDF11,
                    n.SO_UDF19,
                    n.WAYBILL_NO,
                    n.TRANSPORT_MODE_ID,
                    n.CARRIER_ID,

                    //调拨出库显示原仓
                    SO_UDF6 = IsTransferringOrder(n.ORDER_TYPE_SC) ? n.SO_UDF6 : string.Empty,
                    SO_UDF7 = IsTransferringOrder(n.ORDER_TYPE_SC) ? n.SO_UDF7 : string.Empty,
                    PRE_WAREHOUSE_NAME = preWarehouse?.WH_NAME,
                    FROM_WAREHOUSE_NAME = CommonMethod.GetWh(unity).WH_NAME,
                    n.CUSTOMER_NAME,
                    n.CUSTOMER_PHONE,
                    n.CUSTOMER_COUNTRY,
                    n.CUSTOMER_COUNTY,
                    n.CUSTOMER_STATE,
                    n.CUSTOMER_ADDRESS,
                    n.CUSTOMER_CITY,
                    n.CUSTOMER_EMAIL,
                    n.CUSTOMER_ZIP,
                    CONTAINER_COUNT = containers.Count,
                    //重量统一取总重
                    TOTAL_GROSS_WGT = containers.Sum(m => m.TOTAL_GROSS_WGT),
                    Details = shippingContainerGroup.Select(m =>
                    {
                        // EA_UOM_ID comes from the pick of the group's first container line only.
                        // First throws if that PICK_ID is not among the fetched picks.
                        var pickId = m.First().PICK_ID;
                        var pick = picks.First(l => l.PICK_ID == pickId);

                        // The SKU's gross weight is read from the owner cache filled above.
                        var skuInfo = ownerInfo.GetSku(m.Key.OWNER_ID, m.Key.SKU_ID, false);
                        // QTY sums SCONTAINER_QTY over the group, and GetValueOrDefault turns a
                        // null sum into 0. TOTAL_GROSS_WGT here is the whole container's weight,
                        // so it repeats on every owner/SKU line of the same container.
                        return new
                        {
                            m.Key.SHIPPING_CONTAINER_ID,
                            m.Key.OWNER_ID,
                            m.Key.SKU_ID,
                            SKU_NAME = m.First().SKU_NAME,
                            QTY = m.Sum(l => l.SCONTAINER_QTY).GetValueOrDefault(),
                            TOTAL_GROSS_WGT = containers.First(l => l.SHIPPING_CONTAINER_ID == m.Key.SHIPPING_CONTAINER_ID).TOTAL_GROSS_WGT,
                            pick.EA_UOM_ID,
                            skuInfo.GROSS_WGT,
                        };
                    }).ToList()
                };
            });

            // The projection runs here. Its elements are anonymous types, so callers see them only
            // as object.
            return result.Cast<object>().ToList();
        }
    }
}
