/*
 * Builds shipping-container summaries and finds or creates the load order (交接单) that a shipping
 * order's containers should join. SearchPackingSummaryInfo returns one row per container for
 * containers that share one load, with customer details, a load transfer line number and summed
 * quantities. SearchLoadOrderSummaryInfo counts the Review and Load containers for each load and
 * customer pair. GetOrCreateLoadOrder reads the class fields loadId and options and tries three
 * sources in turn: an explicit load id, a load already holding this order's containers (through
 * GetLoadOrderByOrder), and an open load of the same partner (through GetLoadOrders). If none
 * applies, it creates a new load.
 */
using AutoMapper;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.AutofacExtensions;
using Quantum.FrameWorkCore.AutofacExtensions.ParameterSource;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Contract.WMS7.IService;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.MobilePara;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.DbContexts;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using SCM.WMS7.DTO.Const;
using SCM.WMS7.DTO.Import;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Model.Const;
using SCM.WMS7.DTO.Export;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SolnoRenService : BaseService
    {
        /// <summary>
        /// 导出orderNbr
        /// </summary>
        /// <param name="shippingContainerIds"></param>
        /// <returns></returns>
        public List<object> SearchPackingSummaryInfo(List<string> shippingContainerIds)
        {
            // A null or empty id list returns an empty list before any query runs.
            if (shippingContainerIds == null || shippingContainerIds.Count == 0)
            {
                return new List<object>();
            }

            var containers = repo.GetQueryableByQuery<shipping_container>(n => shippingContainerIds.Contains(n.SHIPPING_CONTAINER_ID), false).ToList();

            var containerloadIds = containers.Select(n => n.LOAD_ID).Distinct().ToList();
            // The summary is built only when all found containers share exactly one LOAD_ID. For
            // example, containers on loads A, A and B give two distinct ids and an empty result,
            // as do ids that match no container.
            if (containerloadIds.Count != 1)
            {
                return new List<object>();
            }

            var loadId = containerloadIds.First();

            // Detail lines are summed per container and order pair. One container holding two
            // lines of the same order, with quantities 3 and 4, gives one row of 7.
            var cotainerOrders = repo.GetQueryableByQuery<shipping_container_detail>(n => shippingContainerIds.Contains(n.SHIPPING_CONTAINER_ID), false)
                .GroupBy(n => new { n.SHIPPING_CONTAINER_ID, n.SHIPPING_ORDER_ID }).Select(n => new { n.Key.SHIPPING_CONTAINER_ID, n.Key.SHIPPING_ORDER_ID, SCONTAINER_QTY = n.Sum(m => m.SCONTAINER_QTY) });
            var containerOrderQtys = cotainerOrders.ToList();
            var userName = this.LoginUser.UserName;
            var shippingOrderIds = containerOrderQtys.Select(n => n.SHIPPING_ORDER_ID).ToList();
            // Transfer lines are limited to the single load and the requested containers, and only
            // the container id and line id are projected.
            var loadTransferDetails = repo.GetQueryableByQuery<load_transfer_detail>(n => n.LOAD_ID == loadId && shippingContainerIds.Contains(n.SHIPPING_CONTAINER_ID), false)
                           .Select(n => new { n.SHIPPING_CONTAINER_ID, n.LINE_ID });
            var loadTransferDetailLines = loadTransferDetails.ToList();

            // Shipping list rows for every order found in the containers are fetched in one call
            // and then filtered in memory for each container.
            var vshippingOrders = repo.GetByQuery<v_shipping_list>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID), true, false);

            var result = containers.Select(n =>
            {
                var orders = containerOrderQtys.Where(m => m.SHIPPING_CONTAINER_ID == n.SHIPPING_CONTAINER_ID).ToList();
                var orderIds = orders.Select(m => m.SHIPPING_ORDER_ID).ToList();
                var shippingOrders = vshippingOrders.Where(m => orderIds.Contains(m.SHIPPING_ORDER_ID)).ToList();

                // When a container holds several orders, all customer fields come from the first
                // matching shipping list row. If no row matches, those fields are null.
                var shippingOrder = shippingOrders.FirstOrDefault();
                // A container with no transfer line gets LINE_ID 0, so it sorts ahead of numbered
                // containers in the OrderBy below.
                var loadTransferDetail = loadTransferDetailLines.FirstOrDefault(m => m.SHIPPING_CONTAINER_ID == n.SHIPPING_CONTAINER_ID);

                // Blank external ids are dropped and duplicates merged, so two orders sharing one
                // external id list it once.
                var externNoLines = shippingOrders.Where(m => !string.IsNullOrEmpty(m.EXTERNAL_ORDER_ID)).Select(m => m.EXTERNAL_ORDER_ID).Distinct().ToList();

                return new
                {
                    SHIPPING_CONTAINER_ID = n.SHIPPING_CONTAINER_ID,
                    LOAD_ID = n.LOAD_ID,
                    Date = n.CREATED_DATE,
                    DateString = n.SCONTAINER_UDF1,
                    CustomerAddress = shippingOrder?.CUSTOMER_ADDRESS,
                    CustomerContact = shippingOrder?.CUSTOMER_CONTACT,
                    CustomerCity = shippingOrder?.CUSTOMER_CITY,
                    CustomerCountry = shippingOrder?.CUSTOMER_COUNTRY,
                    CustomerState = shippingOrder?.CUSTOMER_STATE,
                    CustomerPhone = shippingOrder?.CUSTOMER_PHONE,
                    LINE_ID = loadTransferDetail == null ? 0 : Convert.ToInt32(loadTransferDetail.LINE_ID),
                    UserName = userName,
                    ContainerQty = orders.Sum(m => m.SCONTAINER_QTY),
                    ExternNos = externNoLines
                };
            }).OrderBy(n => n.LINE_ID).ToList();

            return result.Cast<object>().ToList();

        }
        /// <summary>
        /// 箱子号
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        public List<object> SearchLoadOrderSummaryInfo(SearchParameters seachParameters)
        {
            // Only containers in Review or Load status are counted.
            int?[] status = { ShippingContainerStatus.Review, ShippingContainerStatus.Load };
            // Status and the dynamic QueryModel filter run in the database, while grouping and
            // counting happen in memory after ToList. Each group's ContainerQty is the number of
            // container rows for that load and customer name.
            var results = repo.GetQueryableByQuery<shipping_container>(n => status.Contains(n.STATUS), false)
                .AsNoTracking().Where(seachParameters.QueryModel).ToList()
                .Select(n => new
                {
                    n.LOAD_ID,
                    n.SHIPPING_CONTAINER_ID,
                    n.CUSTOMER_NAME
                })
                .GroupBy(n => new { n.LOAD_ID, n.CUSTOMER_NAME })
                .Select(n => new { n.Key.LOAD_ID, n.Key.CUSTOMER_NAME, ContainerQty = n.Select(m => m.SHIPPING_CONTAINER_ID).Count() })
                .ToList();

            return results.Cast<object>().ToList();

        }

        private LoadOrderQueryDTO GetOrCreateLoadOrder(ILoadOrderService loadOrderService, CacheShippingOrderRelatedData shippingReatedData)
        {
            // A preset loadId takes priority over every other step. The first search hit is
            // returned, which is null when no load has that id.
            if (!string.IsNullOrEmpty(loadId))
            {
                return loadOrderService.SearchLoadOrder(CommonMethod.BuildSearchParameters(1,
                                                            new ConditionItem(){
                                                                Field = "LOAD_ID",
                                                                Value = loadId
                                                            })).FirstOrDefault();
            }

            LoadOrderQueryDTO result = null;
            // Outside review-generated mode, a load that already holds a container of this order
            // is reused first. This lookup checks only the current order, with system grouping
            // turned off.
            if (!options.IsReviewGenLoad)
            {
                result = GetLoadOrderByOrder(loadOrderService, shippingReatedData, false);
                if (result != null)
                {
                    return result;
                }
            }

            // Unless a new load is forced, the code looks for an open load of the same partner
            // with matching carrier, address and transport mode. Outside review mode, such a match
            // raises a BusinessException instead of being reused. In review mode it is returned.
            if (!options.ForceNewload)
            {
                result = GetLoadOrders(loadOrderService, shippingReatedData).FirstOrDefault();
                if (result != null)
                {
                    if (!options.IsReviewGenLoad)
                    {
                        throw new BusinessException(C.R("SHIPPING_ORDER_ID") + $"[{shippingReatedData.OrderId}]已存在交接单,请重试");
                    }
                    else
                    {
                        return result;
                    }
                }
            }



            // A new load is created in ShippingContainer mode. The partner name goes into
            // LOAD_UDF1 and the order id into LOAD_UDF4, which are the two fields GetLoadOrders
            // later matches on.
            var order = shippingReatedData.GetOrder();
            var partner = shippingReatedData.GetParter();
            var assignId = loadOrderService.AddLoadOrder(new LoadOrderEditDTO
            {
                LOAD_MODE = LoadOrderMode.ShippingContainer,
                LOAD_UDF1 = partner?.CUSTOMER_NAME,
                LOAD_UDF4 = order.SHIPPING_ORDER_ID
            });

            // Only LOAD_ID is set on the returned DTO, and its other fields keep their defaults.
            result = new LoadOrderQueryDTO
            {
                LOAD_ID = assignId
            };
            return result;
        }


        /// <summary>
        /// 按单
        /// </summary>
        /// <param name="loadOrderService"></param>
        /// <param name="shippingReatedData"></param>
        /// <param name="isLoadBySysSetting">是否按系统配置自动组交接单:系统复核时配置[生成交接单时机](按柜型和目的地)和[生成交接单维度](一个货主(BillTo),一个地址,一种运输方式,一个车架号)</param>
        /// <returns></returns>
        private LoadOrderQueryDTO GetLoadOrderByOrder(ILoadOrderService loadOrderService, CacheShippingOrderRelatedData shippingReatedData, bool isLoadBySysSetting = true)
        {
            var shippingOrderIds = new List<string>();

            // With system settings off, or no grouping configured (no consolidated loads, as
            // GetSysettingDefaultParamter reads it), only the current order is checked; otherwise
            // the order set comes from the configured partner and transport grouping.
            if (!isLoadBySysSetting || !GetSysettingDefaultParamter().Any())
            {
                var order = shippingReatedData.GetOrder();
                shippingOrderIds.Add(order.SHIPPING_ORDER_ID);
            }
            else
            {
                var sysSetting = GetSysettingDefaultParamter();
                List<string> orderIds = GetShippingOrderIdByParterAndTransport(new List<string>(), shippingReatedData, sysSetting);
                shippingOrderIds.AddRange(orderIds);
            }

            // Containers are found through the detail rows of any collected order, so one
            // container shared by several orders appears once.
            var containerIds = repo.GetQueryableByQuery<shipping_container_detail>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID), false).Select(n => n.SHIPPING_CONTAINER_ID).Distinct().ToList();
            if (containerIds.Count > 0)
            {
                int?[] invalidStatus = { ShippingContainerStatus.PartShipped, ShippingContainerStatus.Shipped, CommonStatus.Closed };
                // Containers that are part shipped, shipped or closed are ignored. Among the rest,
                // the first distinct LOAD_ID is taken with no OrderBy, so if they sit on several
                // loads, which one is returned is not fixed.
                var loadId = repo.GetQueryableByQuery<shipping_container>(n => containerIds.Contains(n.SHIPPING_CONTAINER_ID) && !invalidStatus.Contains(n.STATUS), false)
                    .Select(n => n.LOAD_ID).Distinct().FirstOrDefault();

                // If no container is found, or the containers have no load id yet, the method
                // returns null and the caller goes on to the next lookup.
                if (!string.IsNullOrEmpty(loadId))
                {
                    var loadExist = loadOrderService.SearchLoadOrder(CommonMethod.BuildSearchParameters(1,
                                                            new ConditionItem(){
                                                                Field = "LOAD_ID",
                                                                Value = loadId
                                                            })).FirstOrDefault();

                    return loadExist;
                }
            }
            return null;
        }

        private List<LoadOrderQueryDTO> GetLoadOrders(ILoadOrderService loadOrderService, CacheShippingOrderRelatedData shippingReatedData, List<string> loadIds = null)
        {
            var order = shippingReatedData.GetOrder();
            var partner = shippingReatedData.GetParter();

            var currentLoadExistCount = 9999;
            // The search keeps loads that are not part shipped or shipped and whose LOAD_UDF1
            // equals the partner's customer name. That is the value written when
            // GetOrCreateLoadOrder creates a load.
            var searchParameters = CommonMethod.BuildSearchParameters(currentLoadExistCount, new ConditionItem()
            {
                Field = "LOAD_STATUS",
                Method = QueryMethod.NotIn,
                Value = new string[] { LoadOrderStatus.PartShipped.ToString(), LoadOrderStatus.Shipped.ToString() }

            }, new ConditionItem() { Field = "LOAD_UDF1", Value = partner?.CUSTOMER_NAME });

            // An optional loadIds list narrows the search to those loads. GetOrCreateLoadOrder
            // passes none.
            if (loadIds != null)
            {
                searchParameters.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "LOAD_ID",
                    Method = QueryMethod.In,
                    Value = loadIds
                });
            }

            var loads = loadOrderService.SearchLoadOrder(searchParameters);

            if (loads.Count > 0)
            {
                // LOAD_UDF4 holds the order each load was created for. A load is kept only if that
                // order shares the current partner's carrier and address and the current transport
                // mode. For example, load L1 created for order S1 with carrier C1 survives only
                // when the current carrier is also C1.
                var orderIds = loads.Select(n => n.LOAD_UDF4).ToList();
                var partners = shippingReatedData.GetParter();
                var transport = shippingReatedData.GetTransport();
                // This reads the partner and transport allowing either to be null, as the search
                // above tolerates a null partner.
                var customerAddess = partners?.CUSTOMER_ADDRESS;
                var carrierId = partners?.CARRIER_ID;
                var transportModeId = transport?.TRANSPORT_MODE_ID;

                orderIds = repo.GetQueryableByQuery<v_shipping_list>(n => orderIds.Contains(n.SHIPPING_ORDER_ID) && n.CARRIER_ID == carrierId && n.CUSTOMER_ADDRESS == customerAddess && n.TRANSPORT_MODE_ID == transportModeId, false)
                               .Select(n => n.SHIPPING_ORDER_ID).ToList();

                var result = loads.Where(n => orderIds.Contains(n.LOAD_UDF4)).ToList();

                return result;
            }

            // When the partner has no open load, the list is empty, so the caller's FirstOrDefault
            // yields null and a new load is created.
            return new List<LoadOrderQueryDTO>();
        }
    }
}
