/*
 * Builds the list of shipping orders that still have goods to stock up, each with the quantities
 * left to prepare per location and SKU. SearchStockupOrderInfo first reads unfinished stockup
 * detail rows, optionally only those designated to the logged-in user or only one LPN. It then
 * loads the matching orders from the shipping list view and narrows them by the caller's filters,
 * the shared conditions and _sortField fields, and an order-type system setting. FullCondition is
 * called before those two fields are read. The remaining orders are joined back to their detail
 * rows, active SKUs and active units of measure to fill the DTOs, and an optional final sort ranks
 * them.
 */
using AutoMapper;
using Microsoft.AspNetCore.Mvc;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using SCM.Contract.Configration.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using Panda.DynamicWebApi.Attributes;
using Newtonsoft.Json;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.DTO.Mobile.GetTask;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class ZaldafenService : IZaldafenService, IAppService
    {

        /// <summary>
        /// 待备货订单查询  ，对SQL 方式没有进行扩展
        /// </summary>
        /// <param name="externalOrderId"></param>
        /// <param name="shippingOrderTypes"></param>
        /// <param name="transportModeIds"></param>
        /// <param name="CustomerId"></param>
        /// <param name="Issort">是否需要排序</param>
        /// <param name="hasTaskAssignRule">是否需要判断任务分配规则</param>
        /// <returns></returns>
        public List<ShippingOrderStockupDTO> SearchStockupOrderInfo(string externalOrderId, List<string> shippingOrderTypes, List<string> transportModeIds, string CustomerId, bool Issort = false, string lpnId = null, bool hasTaskAssignRule = true)
        {
            List<ShippingOrderStockupDTO> stockupsList = new List<ShippingOrderStockupDTO>();
            //备货状态  示查询条件，0：商品待备货；1：商品部分备货；2：全部备货
            //库存备货  不需要重新计算数量，可以直接在备货表中看到相应的数据
            int[] uncompletedStatus = new[] { OrderStockupStatus.New, OrderStockupStatus.PartStockup };

            // 获取备货单备货数据
            var shippingStockupQuery = _repo.GetQueryableByQuery<shipping_stockup_detail>(o => uncompletedStatus.Contains(o.STOCKUP_STATUS_SC));
            // (操作员工为当前登陆用户 或 未分配员工) (已分配员工)例如：未分配员工 指 得到当前备货任务的规则已经全部得到,此时可以开启指派员工规则 但是 未建立员工指派 数据，因此没有指定员工
            if (hasTaskAssignRule)
            {
                // Keeps only rows designated to the current login user with IS_DESIGNATE "Y".
                // Passing hasTaskAssignRule as false drops this filter, so rows for every user
                // come back.
                shippingStockupQuery = shippingStockupQuery.Where(p => p.DESIGNATE_BY == LoginUser.UserID && p.IS_DESIGNATE == "Y");
            }
            if (!string.IsNullOrWhiteSpace(lpnId))
            {
                // A blank or whitespace lpnId means no LPN filter at all.
                shippingStockupQuery = shippingStockupQuery.Where(x => x.LPN_ID == lpnId);
            }
            // Runs the detail query once. Everything below works in memory on this list, including
            // the customer, quantity and UOM lookups per order.
            List<shipping_stockup_detail> stockupDetailList = shippingStockupQuery.ToList();

            // With no open detail rows the whole build is skipped and an empty list is returned.
            if (stockupDetailList.Any())
            {
                // The keys are the distinct shipping order ids that have open detail rows. Their
                // count is compared later to detect orders dropped by the filters.
                Dictionary<string/*出货单号*/, IGrouping<string/*出货单号*/, shipping_stockup_detail/*备货明细*/>> detailGroup = stockupDetailList.GroupBy(o => o.SHIPPING_ORDER_ID)
                .ToDictionary(g => g.Key, g => g);
                List<string> orderIds = detailGroup.Keys.ToList();
                // 查询条件
                var shippingQuery = _repo.GetQueryableByQuery<v_shipping_list>(o => orderIds.Contains(o.SHIPPING_ORDER_ID));
                // Called with the candidate order ids before the conditions and _sortField fields
                // are used below.
                FullCondition(orderIds);
                if (!string.IsNullOrEmpty(externalOrderId))
                {
                    shippingQuery = shippingQuery.Where(n => n.EXTERNAL_ORDER_ID == externalOrderId);
                }
                // 订单类型
                if (shippingOrderTypes != null && shippingOrderTypes.Any())
                {
                    shippingQuery = shippingQuery.Where(o => shippingOrderTypes.Contains(o.ORDER_TYPE_SC));
                }
                if (transportModeIds != null && transportModeIds.Any())
                {
                    shippingQuery = shippingQuery.Where(o => transportModeIds.Contains(o.TRANSPORT_MODE_ID));
                }
                if (!string.IsNullOrEmpty(CustomerId))
                {
                    shippingQuery = shippingQuery.Where(o => CustomerId == o.CUSTOMER_ID);
                }
                // The extra dynamic conditions apply only when set; a null value leaves the query
                // as it is.
                if (conditions != null)
                {
                    shippingQuery = shippingQuery.Where(conditions);
                }
                // This order carries into the loop below, except where the order-type setting step
                // regroups the list.
                shippingQuery = shippingQuery.OrderBy(_sortField);
                List<v_shipping_list> shippingList = shippingQuery.ToList();

                // The setting value is a comma-separated list of order types. A missing setting or
                // an empty value skips the whole order-type step.
                SCM.WMS7.Model.Models.sys_setting setting = _unity.Resolve<CacheSysSetting>().GetSetting("SYS-Solnoren-10012");
                if ((!string.IsNullOrEmpty(setting?.VALUE)))
                {
                    //单据备货页面点击备货时候判断（只展示非退单  和有出库单号的退单）
                    //先判断退单类型是不是10012
                    //再判断如果不是10012 直接展示
                    //如果是退单 判断so_UDF8（出库单号）有没有值   如果有值展示所有   没有值就不展示

                    
                    List<string> tempOrderTypes = setting?.VALUE.Split(",")?.ToList();

                    // Example with the value "A,B": orders of other types are kept first. Orders
                    // of type A or B follow them only when SO_UDF8 has a value. So listed-type
                    // orders end up after all others, and _sortField order holds only within each
                    // part.
                    var _tempShippingList = shippingList.Where(n => !tempOrderTypes.Contains(n.ORDER_TYPE_SC)).ToList() ;
                    _tempShippingList.AddRange(shippingList.Where(n => tempOrderTypes.Contains(n.ORDER_TYPE_SC) && !String.IsNullOrEmpty(n.SO_UDF8)).ToList());

                    shippingList = _tempShippingList;

                
                }
                 
               

                
                // Returns early when the filters leave no order.
                if (shippingList.Count == 0)
                {
                    return new List<ShippingOrderStockupDTO>();
                }
                    


                List<string> shippingOrderIds = shippingList.Select(n => n.SHIPPING_ORDER_ID).ToList();
                // When some orders were filtered out, the detail rows are pruned to the kept
                // orders. This way skuIds and the later lookups cover only those orders.
                if (detailGroup.Keys.Count != shippingOrderIds.Count)
                {
                    stockupDetailList = stockupDetailList.Where(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID)).ToList();
                }
                List<string> skuIds = stockupDetailList.Select(o => o.SKU_ID).Distinct().ToList();
                // Only active SKUs are loaded, so a detail whose SKU is inactive or missing gets a
                // null SKU_NAME.
                List<sku> skus = _repo.GetQueryableByQuery<sku>(o => o.IS_ACTIVE == "Y" && skuIds.Contains(o.SKU_ID)).ToList();
                // All active units are loaded and matched by UOM_ID per detail line.
                List<uom> uoms = _repo.GetQueryableByQuery<uom>(o => o.IS_ACTIVE == "Y").ToList();
                // If none of the SKUs is active, no order is built and the result is empty.
                if (shippingList.Any() && skus.Any())
                {
                    foreach (v_shipping_list shipping in shippingList)
                    {
                        ShippingOrderStockupDTO stockupOrder = new ShippingOrderStockupDTO();
                        var customerId = stockupDetailList.FirstOrDefault(o => o.SHIPPING_ORDER_ID == shipping.SHIPPING_ORDER_ID)?.CUSTOMER_ID;
                        List<ShippingStockupDetailDTO> shippingStockupDTOs = new List<ShippingStockupDetailDTO>();
                        // One group per location and SKU pair within this order, ordered by LOC,
                        // so the detail lines come out by location.
                        var detailStockup = stockupDetailList.Where(o => o.SHIPPING_ORDER_ID == shipping.SHIPPING_ORDER_ID).GroupBy(o => new dr<string, string>(o.LOC, o.SKU_ID)).ToDictionary(g => g.Key, g => g).OrderBy(o => o.Value.Key.LOC);



                        stockupOrder.CUSTOMER_ID = shipping.CUSTOMER_ID;
                        stockupOrder.CUSTOMER_NAME = shipping.CUSTOMER_NAME;
                        stockupOrder.CUSTOMER_COUNTY = shipping.CUSTOMER_COUNTY;
                        stockupOrder.CUSTOMER_STATE = shipping.CUSTOMER_STATE;
                        stockupOrder.CUSTOMER_ADDRESS = shipping.CUSTOMER_ADDRESS;

                        stockupOrder.SHIPPING_ORDER_ID = shipping.SHIPPING_ORDER_ID;
                        stockupOrder.EXTERNAL_ORDER_ID = shipping.EXTERNAL_ORDER_ID;
                        stockupOrder.ORDER_STATUS_SC = shipping.ORDER_STATUS_SC;
                        stockupOrder.ORDER_TYPE_SC = shipping.ORDER_TYPE_SC;
                        stockupOrder.TRANSPORT_MODE_ID = shipping.TRANSPORT_MODE_ID;
                        stockupOrder.CARRIER_NAME = shipping.CARRIER_NAME;
                        stockupOrder.CREATED_DATE = shipping.CREATED_DATE;

                        stockupOrder.SO_UDF2 = shipping.SO_UDF2;
                        stockupOrder.SO_UDF11 = shipping.SO_UDF11;
                        stockupOrder.SO_UDF15 = shipping.SO_UDF15;
                        stockupOrder.SO_UDF16 = shipping.SO_UDF16;
                        stockupOrder.SO_UDF25 = shipping.SO_UDF25;
                        stockupOrder.SO_UDF13 = shipping.SO_UDF13;
                        stockupOrder.IS_CANCEL = shipping.IS_CANCEL;

                        stockupOrder.REQUEST_SHIP_DATE = shipping.REQUEST_SHIP_DATE;
                        stockupOrder.RETURN_VENDOR_ID = shipping.RETURN_VENDOR_ID;
                        // An order is added to the result only when it has at least one location
                        // and SKU group.
                        if (detailStockup.Count() > 0)
                        {
                            foreach (var stockup in detailStockup)
                            {
                                ShippingStockupDetailDTO shippingStockupDTO = new ShippingStockupDetailDTO();
                                shippingStockupDTO.LOC = stockup.Key.LOC;
                                shippingStockupDTO.SKU_ID = stockup.Key.SKU_ID;
                                // 要备货数量为 总共应备货的数量减去已经被拣货掉的数量，余下的未备货量（修复ls747 拣货时拣几件这里减几件）
                                // 正常情况下不会发生备货量小于拣货量,防止颠倒相减为负,这里默认小于时备货量为0
                                // settelment.post_stock_setup() 实际备货数
                                shippingStockupDTO.TOTAL_PICK_QTY = stockup.Value.Sum(o =>
                                {
                                    // Example: rows with stockup 10 and picked 4, and with stockup
                                    // 3 and picked 5, give 6 + 0 = 6. A null PICKED_QTY counts as
                                    // 0.
                                    return o.STOCKUP_QTY > (o.PICKED_QTY ?? 0) ? o.STOCKUP_QTY - (o.PICKED_QTY ?? 0) : 0;
                                });
                                shippingStockupDTO.SKU_NAME = skus.Where(o => o.SKU_ID == stockup.Key.SKU_ID).FirstOrDefault()?.SKU_NAME;
                                // The unit is taken from the first detail row of this order,
                                // location and SKU. If rows in one group differ in unit, only that
                                // first one shows.
                                shippingStockupDTO.UOM_ID = stockupDetailList.Where(o => o.SHIPPING_ORDER_ID == shipping.SHIPPING_ORDER_ID && o.LOC == stockup.Key.LOC && o.SKU_ID == stockup.Key.SKU_ID).FirstOrDefault()?.UOM_ID;
                                // Stays null when the unit is inactive or not found.
                                shippingStockupDTO.UOM_NAME = uoms.Where(o => o.UOM_ID == shippingStockupDTO.UOM_ID).FirstOrDefault()?.UOM_NAME;
                                shippingStockupDTOs.Add(shippingStockupDTO);
                            }
                            stockupOrder.Details = shippingStockupDTOs;
                            stockupsList.Add(stockupOrder);
                        }

                    }
                }
            }
            if ((Issort) && stockupsList.Any())
            {
                // Sorts SO_UDF13 descending, then requested ship date ascending, then creation
                // date ascending. Without Issort, the list keeps the order in which it was built.
                return stockupsList.OrderByDescending(o => o.SO_UDF13).ThenBy(l => l?.REQUEST_SHIP_DATE).ThenBy(t => t?.CREATED_DATE).ToList();
            }
            return stockupsList;

        }

public bool IsUseUserAuth { get; set; }
public UserLisenseOption UserLisenseOption { get; set; }
    }
}
