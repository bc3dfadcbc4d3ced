/*
 * Answers two batch lookups for a customs declaration interface, both scoped to one owner.
 * AvailableInventory takes each lot query, reads matching inventory lots, and subtracts held
 * stock, stock with the DIFF property and open shipping demand to give an available quantity.
 * GetPackingInfo finds shipping orders by external order id and optional filters. It then
 * bulk-loads their container details, containers and pick details by id lists and joins them in
 * memory into one packing response per shipping order. Both build their whole result before
 * returning, so a BusinessException from any item discards the results of earlier items.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 海关报关接口
    /// </summary>
    public partial class SolnoRenService : Quantum.FrameWorkCore.BaseClass.Service.BaseService
    {
        /// <summary>
        /// 批次获取库存信息
        /// </summary>
        /// <param name="batchInvs">库存参数列表</param>
        public List<object> AvailableInventory(IEnumerable<BatchInvLotCountQueryDTO> batchInvs,string ownerId)
        {
            // A null list throws, while an empty list returns an empty result.
            if (batchInvs == null) throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("CustomsDeclaration_000034"));
            List<object> rt = new List<object>();
            foreach (var item in batchInvs)
            {
                //  批次参数判空
                if (string.IsNullOrEmpty(item.lotAttr01)) throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("CustomsDeclaration_000328"));
                if (string.IsNullOrEmpty(item.lotAttr02)) throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("CustomsDeclaration_000329"));
                if (string.IsNullOrEmpty(item.skuId)) throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("CustomsDeclaration_000330"));

                //  从库存视图获取货主、批次、物料相同的数据
                SearchParameters ts = new SearchParameters();
                // The SKU property filter is optional; with none given, rows of every property,
                // including DIFF, are read.
                if (!string.IsNullOrEmpty(item.skuProperty))
                {
                    ts.QueryModel.Items.Add(new ConditionItem
                    {
                        Field = "SKU_PROPERTY",
                        Method = QueryMethod.EqualTo,
                        Value = item.skuProperty
                    });
                }
                // The fixed owner, lot and SKU predicate is combined with the dynamic QueryModel
                // filter. The rows are materialised once so the sums below run in memory over the
                // same set.
                var vinvLots = repo.GetQueryableByQuery<vinv_lot>(d => d.OWNER_ID == ownerId && d.LOT_ATTR01 == item.lotAttr01 && d.LOT_ATTR02 == item.lotAttr02 && d.SKU_ID == item.skuId).Where(ts.QueryModel).AsNoTracking().ToList();
                // An item with no matching inventory fails the whole batch.
                if (!vinvLots.Any()) throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("CustomsDeclaration_000331"));

                //  属性为DIFF的数量
                decimal diff = 0;
                // If a skuProperty filter other than DIFF was applied, no DIFF rows are loaded and
                // diff stays 0. If the filter is DIFF, every loaded row counts here.
                var diffQty = vinvLots.Where(d => d.SKU_PROPERTY == "DIFF");
                if (diffQty.Any())
                {
                    // A null sum falls back to 0.
                    diff = diffQty.Sum(s => s.INV_QTY) ?? 0;
                }

                //  根据批次查询出待出库和未关闭的发运单数量
                var vShippingDetail = repo.GetQueryableByQuery<v_shipping_detail_list>(d => d.LOT_ATTR01 == item.lotAttr01
                                                                                    && d.LOT_ATTR02 == item.lotAttr02
                                                                                    && d.SKU_ID == item.skuId
                                                                                    && d.OWNER_ID == ownerId
                                                                                    && !new int[] {
                                                                                        OrderOptionStep.Shipping,
                                                                                        OrderOptionStep.Cancelled,
                                                                                        OrderOptionStep.Closed }
                                                                                        .Contains(d.ORDER_STATUS_SC)).AsNoTracking().ToList();
                // Open shipping demand is filtered by owner, lot and SKU only, not by skuProperty.
                // Orders in Shipping, Cancelled or Closed status are excluded.
                string uom = "";
                decimal sumShip = 0;
                if (vShippingDetail.Any())
                {
                    // Outstanding demand is ordered minus shipped over all open lines. For
                    // example, orders of 100 and 50 with 30 and 0 shipped give 120.
                    var sumQty = vShippingDetail.Sum(d => d.ORDER_QTY) - vShippingDetail.Sum(d => d.SHIPPED_QTY);
                    sumShip = sumQty ?? 0;
                    // The unit of measure comes from the first open shipping line and stays an
                    // empty string when there is none.
                    uom = vShippingDetail.FirstOrDefault()?.UOM_ID;
                }

                // Worked example: inventory 500, hold 50, DIFF 20 and open demand 120 give qty 310
                // and assignedInventory 450. qty goes negative when open demand exceeds the
                // remaining stock.
                rt.Add(new
                {
                    skuId = item.skuId,
                    //  总的可用库存=(sum(inv_qty)-sum(hold_qty)-diff)-(sum(order_qty)-sum(shipped_qty))
                    qty = vinvLots.Sum(d => d.INV_QTY) - vinvLots.Sum(d => d.HOLD_QTY) - diff - sumShip,
                    //  特定经销商的可用库存=sum(inv_qty)-sum(hold_qty)
                    assignedInventory = vinvLots.Sum(d => d.INV_QTY) - vinvLots.Sum(d => d.HOLD_QTY),
                    uomId = uom,
                    lotAttr01 = item.lotAttr01,
                    lotAttr02 = item.lotAttr02
                });
            }
            return rt;
        }

        /// <summary>
        /// 获取装箱信息
        /// </summary>
        public List<PackingInfoResponseDTO> GetPackingInfo(IEnumerable<BatchPackingInfoQueryDTO> batchPackingInfoQuerys, string ownerId)
        {
            // The null check follows this allocation, so a null list throws before anything is
            // returned.
            List<PackingInfoResponseDTO> response = new List<PackingInfoResponseDTO>();

            if (batchPackingInfoQuerys == null) throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("CustomsDeclaration_000034"));

            foreach (var item in batchPackingInfoQuerys)
            {
                // factoryId and wareHouseId are required but are only echoed into the response;
                // they do not filter any query.
                if (string.IsNullOrEmpty(item.factoryId)) throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("CustomsDeclaration_000332"));
                if (string.IsNullOrEmpty(item.wareHouseId)) throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("CustomsDeclaration_000333"));
                if (string.IsNullOrEmpty(item.externalOrderId)) throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("CustomsDeclaration_000334"));

                SearchParameters sp = new SearchParameters();
                // Each of the four optional filters is added to the dynamic query only when its
                // value is non-empty.
                if (!string.IsNullOrEmpty(item.shippingOrderSource))
                {
                    sp.QueryModel.Items.Add(new ConditionItem
                    {
                        Field = "SHIPPING_ORDER_SOURCE_SC",
                        Method = QueryMethod.EqualTo,
                        Value = item.shippingOrderSource
                    });
                }
                if (!string.IsNullOrEmpty(item.udf11))
                {
                    sp.QueryModel.Items.Add(new ConditionItem
                    {
                        Field = "SO_UDF11",
                        Method = QueryMethod.EqualTo,
                        Value = item.udf11
                    });
                }
                if (!string.IsNullOrEmpty(item.udf19))
                {
                    sp.QueryModel.Items.Add(new ConditionItem
                    {
                        Field = "SO_UDF19",
                        Method = QueryMethod.EqualTo,
                        Value = item.udf19
                    });
                }
                if (!string.IsNullOrEmpty(item.udf20))
                {
                    sp.QueryModel.Items.Add(new ConditionItem
                    {
                        Field = "SO_UDF20",
                        Method = QueryMethod.EqualTo,
                        Value = item.udf20
                    });
                }
                // Several shipping orders can share one external order id. When none match, this
                // item adds nothing to the response and, unlike AvailableInventory, does not
                // throw.
                var shippings = repo.GetQueryableByQuery<v_shipping_list>(d => d.OWNER_ID == ownerId && d.EXTERNAL_ORDER_ID == item.externalOrderId).Where(sp.QueryModel).AsNoTracking().ToList();
                List<string> shippingIds = shippings.Select(d => d.SHIPPING_ORDER_ID).ToList();

                // Details, containers and picks are each loaded with one id-list query per item
                // rather than one query per shipping order. They are matched in memory below.
                var containerDetails = repo.GetQueryableByQuery<shipping_container_detail>(d => shippingIds.Contains(d.SHIPPING_ORDER_ID)).AsNoTracking().ToList();
                List<string> contaninerIds = containerDetails.Select(d => d.SHIPPING_CONTAINER_ID).ToList();
                var shippingContainers = repo.GetQueryableByQuery<shipping_container>(d => contaninerIds.Contains(d.SHIPPING_CONTAINER_ID)).AsNoTracking().ToList();
                // Pick ids are taken from the container detail's SHIPPING_PICK_ID and matched
                // against the pick detail's PICK_ID.
                List<string> pickIds = containerDetails.Select(d => d.SHIPPING_PICK_ID).ToList();
                var pickDetails = repo.GetQueryableByQuery<shipping_pick_detail>(d => pickIds.Contains(d.PICK_ID)).AsNoTracking().ToList();

                foreach (var shipping in shippings)
                {
                    string receiveFactory = "";
                    string receiveWarehouse = "";
                    string receiveWh = "";
                    // Only order type TO01 carries receiving factory, warehouse and warehouse id;
                    // other types keep empty strings.
                    if (shipping.ORDER_TYPE_SC == "TO01")
                    {
                        // Both SO_UDF6 and SO_UDF7 must be present. If either is empty, all three
                        // receive fields stay empty.
                        if (string.IsNullOrEmpty(shipping.SO_UDF6) || string.IsNullOrEmpty(shipping.SO_UDF7))
                        {
                            receiveFactory = "";
                            receiveWarehouse = "";
                            receiveWh = "";
                        }
                        else
                        {
                            receiveFactory = shipping.SO_UDF6;
                            receiveWarehouse = shipping.SO_UDF7;
                            // ReceiveWh becomes null when GetWarehouse finds no warehouse for the
                            // factory and warehouse pair.
                            receiveWh = GetWarehouse(receiveFactory, receiveWarehouse)?.WH_ID;
                        }
                    }
                    // PackingId is the shipping order id taken from its first container detail. It
                    // is null for an order with no container details, and that order is still
                    // returned with an empty child list.
                    PackingInfoResponseDTO packingInfo = new PackingInfoResponseDTO
                    {
                        PackingId = containerDetails.FirstOrDefault(d => d.SHIPPING_ORDER_ID == shipping.SHIPPING_ORDER_ID)?.SHIPPING_ORDER_ID,
                        ExternalOrderId = shipping.EXTERNAL_ORDER_ID,
                        OrderType = shipping.ORDER_TYPE_SC,
                        FactoryId = item.factoryId,
                        WarehouseId = item.wareHouseId,
                        WhId = shipping.WH_ID,
                        TransportModeId = shipping.TRANSPORT_MODE_ID,
                        CarrierId = shipping.CARRIER_ID,
                        WaybillNo = shipping.WAYBILL_NO,
                        ReceiveFactory = receiveFactory,
                        ReceiveWarehouse = receiveWarehouse,
                        ReceiveWh = receiveWh,
                        ReceiveAddress = shipping.CUSTOMER_ADDRESS
                    };
                    // Child lines are the container details belonging to this shipping order.
                    var containerChilds = containerDetails.Where(d => d.SHIPPING_ORDER_ID == shipping.SHIPPING_ORDER_ID);
                    foreach (var containerDetail in containerChilds)
                    {
                        // When no pick detail matches, ShippingLineId and UomId are null. The same
                        // applies to the container fields when no container matches.
                        var pickDetail = pickDetails.FirstOrDefault(d => d.PICK_ID == containerDetail.SHIPPING_PICK_ID);
                        decimal? shippingLineId = pickDetail?.ORDER_LINE_ID;
                        string uomId = pickDetail?.UOM_ID;
                        var shippingContainer = shippingContainers.FirstOrDefault(d => d.SHIPPING_CONTAINER_ID == containerDetail.SHIPPING_CONTAINER_ID);
                        decimal? containerWgh = shippingContainer?.CONTAINER_WGT;
                        string createBy = shippingContainer?.CREATED_BY;
                        // PackCount counts rows across every container detail loaded for this
                        // query item, not just this order. For example, three rows of SKU A in
                        // container C1 give PackCount 3 on each of those rows, even if some belong
                        // to another shipping order sharing C1.
                        packingInfo.PackingInfoResponses.Add(new ChildPackingInfoResponseDTO
                        {
                            LineId = containerDetail.LINE_ID,
                            ShippingLineId = shippingLineId,
                            SkuId = containerDetail.SKU_ID,
                            UomId = uomId,
                            ContainerId = containerDetail.SHIPPING_CONTAINER_ID,
                            PackCount = containerDetails.Count(d => d.SKU_ID == containerDetail.SKU_ID && d.SHIPPING_CONTAINER_ID == containerDetail.SHIPPING_CONTAINER_ID),
                            //  入柜时间
                            CreateDate = containerDetail.CREATED_DATE,
                            ContainerWeight = containerWgh,
                            CreateBy = createBy,
                            LocConverge = shippingContainer?.LOC_CONVERGE,
                            PackingMaterials = shippingContainer?.CONTAINER_FLAG
                        });
                    }
                    // One response entry is added per shipping order, after all its child lines
                    // are attached.
                    response.Add(packingInfo);
                }
            }
            // Responses are ordered by query item, then by the order in which the shipping orders
            // were returned.
            return response;
        }
    }
}
