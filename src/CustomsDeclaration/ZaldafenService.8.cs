/*
 * Builds a per-container packing summary for shipping containers that must all belong to one load.
 * It also holds helpers that find, check or create the load order for a shipping order, create or
 * update shipping containers, convert weights and check that quantities split evenly. The load
 * helpers share the instance's loadId field and options flags. SetLoadId fills loadId only when it
 * is empty and no new load is forced. GetOrCreateLoadOrder then looks up that load, or falls back
 * to a matching open load or a new one. CheckLoadIdMatchOrder throws for a loadId the order cannot
 * use.
 */
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.CommonModels.Query;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.Customization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class ZaldafenService : IZaldafenService, IAppService
    {
        /// <summary>
        /// 获取打包汇总
        /// </summary>
        /// <param name="shippingContainerIds">打包号汇总</param>
        /// <returns></returns>
        public List<object> SearchPackingSummaryInfo(List<string> shippingContainerIds)
        {
            // Null or empty input returns an empty list without touching the repository.
            if (shippingContainerIds == null || shippingContainerIds.Count == 0)
            {
                return new List<object>();
            }
            var packingInfos = _repo.GetQueryableByQuery<shipping_container>(n => shippingContainerIds.Contains(n.SHIPPING_CONTAINER_ID)).ToList();
            //校验是否只属于一个交接单
            var loadIds = packingInfos.Select(n => n.LOAD_ID).Distinct().ToList();
            // Containers spread over several loads give an empty summary, as do ids that match no
            // container (zero distinct load ids). For example, containers on loads A and B yield
            // two ids and nothing is returned.
            if (loadIds.Count != 1)
            {
                return new List<object>();
            }
            var loadId = loadIds.First();

            // Detail rows are grouped per container and shipping order, so each pair carries one
            // summed quantity. For example, rows of 3 and 5 for the same container and order
            // become one row of 8.
            var containerOrderQuery = _repo.GetQueryableByQuery<shipping_container_detail>(n => shippingContainerIds.Contains(n.SHIPPING_CONTAINER_ID))
            .GroupBy(n => new { n.SHIPPING_CONTAINER_ID, n.SHIPPING_ORDER_ID })
            .Select(n => new { n.Key.SHIPPING_CONTAINER_ID, n.Key.SHIPPING_ORDER_ID, SCONTAINER_QTY = n.Sum(m => m.SCONTAINER_QTY) });
            var containerOrderQtys = containerOrderQuery.ToList();
            // The current login's user name is stamped on every summary row.
            var userName = LoginUser.UserName;

            // The same order id can appear more than once when an order spans several containers;
            // the list is only used as a Contains filter.
            var shippingOrderIds = containerOrderQtys.Select(n => n.SHIPPING_ORDER_ID).ToList();

            // Transfer lines are limited to the single load, so LINE_ID reflects each container's
            // position on that load.
            var loadTransferDetailLines = _repo.GetQueryableByQuery<load_transfer_detail>
                (n => n.LOAD_ID == loadId && shippingContainerIds.Contains(n.SHIPPING_CONTAINER_ID))
                .Select(n => new
                {
                    n.SHIPPING_CONTAINER_ID,
                    n.LINE_ID
                })
                .ToList();

            // Shipping-list rows are read once and matched to containers in memory below.
            var vshippingOrders = _repo.GetByQuery<v_shipping_list>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID));

            // Each container's quantity is summed over all its orders. Customer fields come from
            // the first matching shipping-list row, so a container holding several orders shows
            // one order's customer. A container without a transfer line gets LINE_ID 0 and sorts
            // first. Rows are anonymous objects cast to object for the caller.
            var result = (from container in packingInfos
                          let orderOfQty = containerOrderQtys.Where(m => m.SHIPPING_CONTAINER_ID == container.SHIPPING_CONTAINER_ID).ToList()
                          let orderIds = orderOfQty.Select(m => m.SHIPPING_ORDER_ID).ToList()
                          let vshippingOrder = vshippingOrders.Where(m => orderIds.Contains(m.SHIPPING_ORDER_ID)).ToList()
                          let vshippingOrderFirst = vshippingOrder.FirstOrDefault()
                          let transferDetailKey = loadTransferDetailLines.Where(m => m.SHIPPING_CONTAINER_ID == container.SHIPPING_CONTAINER_ID).FirstOrDefault()
                          select new
                          {
                              SHIPPING_CONTAINER_ID = container.SHIPPING_CONTAINER_ID,
                              LOAD_ID = container.LOAD_ID,
                              CREATED_DATE = container.CREATED_DATE,
                              SCONTAINER_UDF1 = container.SCONTAINER_UDF1,
                              CUSTOMER_ADDRESS = vshippingOrderFirst?.CUSTOMER_ADDRESS,
                              CUSTOMER_CONTACT = vshippingOrderFirst?.CUSTOMER_CONTACT,
                              CUSTOMER_CITY = vshippingOrderFirst?.CUSTOMER_CITY,
                              CUSTOMER_COUNTRY = vshippingOrderFirst?.CUSTOMER_COUNTRY,
                              CUSTOMER_STATE = vshippingOrderFirst?.CUSTOMER_STATE,
                              CUSTOMER_PHONE = vshippingOrderFirst?.CUSTOMER_PHONE,
                              LINE_ID = transferDetailKey == null ? 0 : Convert.ToInt32(transferDetailKey.LINE_ID),
                              USER_NAME = userName,
                              SCONTAINER_QTY = orderOfQty.Sum(m => m.SCONTAINER_QTY),
                              EXTERNAL_ORDER_ID = vshippingOrder.Where(m => !string.IsNullOrEmpty(m.EXTERNAL_ORDER_ID)).Select(m => m.EXTERNAL_ORDER_ID).Distinct().ToList()
                          }).OrderBy(n => n.LINE_ID).Cast<object>().ToList();

            return result;
        }

        #region private

        /// <summary>
        /// Used as a guard that throws a BusinessException naming the order id when the cached
        /// related data holds no order.
        /// </summary>
        private void CheckOrderExist(CacheShippingOrderRelatedData shippingReatedData)
        {
            if (shippingReatedData.GetOrder() == null)
            {
                throw new BusinessException(string.Format(
                     C.R("{0}[{1}]不存在或已删除"),
                     C.R("SHIPPING_ORDER_ID"),
                     shippingReatedData.OrderId));
            }
        }

        /// <summary>
        /// 根据订单。设置交接单编号。包括强制新建交接单
        /// </summary>
        /// <param name="shippingReatedData"></param>
        /// <param name="loadOrderService"></param>
        /// <param name="isLoadBySysSetting">是否按系统参数生成交接单</param>
        public void SetLoadId(ILoadOrderService loadOrderService, CacheShippingOrderRelatedData shippingReatedData, bool isLoadBySysSetting = true)
        {
            //传入交接单，就不用自动设置了
            if (!string.IsNullOrEmpty(loadId))
            {
                // An explicitly supplied loadId is kept unchanged.
                return;
            }
            //强制新建交接时，也不需要设置
            if (options.ForceNewload)
            {
                return;
            }

            // When no load is found, loadId stays empty, so a later GetOrCreateLoadOrder goes on
            // to search for or create one.
            var loadOrder = GetLoadOrderByOrder(loadOrderService, shippingReatedData, isLoadBySysSetting);
            if (loadOrder != null)
            {
                loadId = loadOrder.LOAD_ID;
            }
        }
        private void UpdatePackingInfoExt(SCM.WMS7.Service.IService.IShippingContainerService shippingContainerService, string containerFlag, decimal? containerWgt)
        {
            // The container to update comes from the container service's Order property; when it
            // is null nothing is changed or saved.
            shipping_container packingInfo = shippingContainerService.Order;
            if (packingInfo == null)
            {
                return;
            }

            packingInfo.CONTAINER_FLAG = containerFlag;
            packingInfo.CONTAINER_WGT = containerWgt;
            // A null or zero weight is replaced by the gross weight of the carton whose CARTON_ID
            // equals containerFlag. If no carton matches, FirstOrDefault yields the default value
            // of that column's type.
            if (containerWgt.GetValueOrDefault() == 0)
            {
                //查询外部箱号的重量，赋值到打包箱
                packingInfo.CONTAINER_WGT = _repo.GetQueryableByQuery<carton>(n => n.CARTON_ID == containerFlag).Select(n => n.GROSS_WGT).FirstOrDefault();
            }
            _repo.Update<shipping_container>(packingInfo);
        }

        /// <summary>
        /// 重新创建装箱信息
        /// </summary>
        /// <param name="customerId"></param>
        /// <param name="containerFlag"></param>
        /// <param name="containerWgt"></param>
        /// <param name="shippingContainerService"></param>
        /// <param name="udf"></param>
        /// <returns></returns>
        private string CreateShippingContainer(string customerId, string containerFlag,
             decimal? containerWgt, SCM.WMS7.Service.IService.IShippingContainerService shippingContainerService,
            shipping_udf udf, shipping_trade_partner parter, LoadOrderQueryDTO load)
        {
            // load is dereferenced, so it must not be null; parter and udf may be null and then
            // leave their fields null.
            var p = new ShippingContainerEditDTO
            {
                CUSTOMER_ID = customerId,
                CUSTOMER_NAME = parter?.CUSTOMER_NAME,
                CONTAINER_CREATION_MODE = ShippingContainerCreateMode.RFPick,
                LOAD_ID = load.LOAD_ID,
                CONTAINER_FLAG = containerFlag,
                SCONTAINER_UDF1 = udf?.SO_UDF4,
            };
            // Weight is only copied when supplied, so a null leaves the DTO's own default.
            if (containerWgt.HasValue)
            {
                p.CONTAINER_WGT = containerWgt;
            }
            return shippingContainerService.Create(p);
        }
        /// <summary>
        /// Converts a weight to kilograms, since KG has factor 1. For example, 2 LB gives
        /// 0.90718474 and 3 TO gives 3000. An unknown or null unit falls to the default and is
        /// treated as kilograms, so the result is never null despite the nullable return type.
        /// </summary>
        private decimal? GetWeight(decimal value, string uom)
        {
            switch (uom)
            {
                case "KG":
                    return value * 1M;
                case "TO":
                    return value * 1000M;
                case "KT":
                    return value * 1000M * 1000M;
                case "MG":
                    return value * 0.000001M;
                case "OZ":
                    return value * 0.028M;
                case "G":
                    return value * 0.001M;
                case "LB":
                    return value * 0.45359237M;
                case "TON":
                    return value * 907.18474M;
                default:
                    return value * 1M;
            }
        }
        /// <summary>
        /// Resolution order: an explicit loadId first, then a load already tied to the order, then
        /// an open load the order can join, and finally a new load.
        /// </summary>
        private LoadOrderQueryDTO GetOrCreateLoadOrder(ILoadOrderService loadOrderService, CacheShippingOrderRelatedData shippingReatedData)
        {
            // With an explicit loadId, the load is looked up by LOAD_ID alone; when none matches,
            // null is returned rather than creating one.
            if (!string.IsNullOrEmpty(loadId))
            {
                return loadOrderService.SearchLoadOrder(SCM.WMS7.Service.Common.CommonMethod.BuildSearchParameters(1, new ConditionItem
                {
                    Field = "LOAD_ID",
                    Value = loadId
                }), "").FirstOrDefault();
            }
            LoadOrderQueryDTO order = null;
            // Outside review mode, a load already linked to this order is returned directly.
            if (!options.IsReviewGenLoad)
            {
                order = GetLoadOrderByOrder(loadOrderService, shippingReatedData, false);
                if (order != null)
                {
                    return order;
                }
            }
            // Unless a new load is forced, joinable open loads are searched. Finding one outside
            // review mode is an error asking the user to retry; only review mode joins it.
            if (!options.ForceNewload)
            {
                // 1、如果没有，那么获取有没有可以加入的交接单
                order = GetLoadOrders(loadOrderService, shippingReatedData).FirstOrDefault();
                if (order != null)
                {
                    if (!options.IsReviewGenLoad)
                    {
                        throw new BusinessException($"{C.R("SHIPPING_ORDER_ID")}[{shippingReatedData.OrderId}]已存在交接单,请重试");
                    }
                    return order;
                }
            }
            //2.生成交接单
            var o = shippingReatedData.GetOrder();
            var parter = shippingReatedData.GetParter();
            var loadIdNew = loadOrderService.AddLoadOrder(new LoadOrderEditDTO
            {
                LOAD_MODE = LoadOrderMode.ShippingContainer,
                LOAD_UDF1 = parter?.CUSTOMER_NAME,
                LOAD_UDF4 = o.SHIPPING_ORDER_ID
            });
            // Only LOAD_ID is filled in the returned DTO.
            return new LoadOrderQueryDTO { LOAD_ID = loadIdNew };
        }
        /// <summary>
        /// 获取未出车的交接单列表
        /// </summary>
        /// <param name="loadOrderService"></param>
        /// <param name="shippingReatedData"></param>
        /// <param name="loadIds"></param>
        /// <returns></returns>
        private List<LoadOrderQueryDTO> GetLoadOrders(ILoadOrderService loadOrderService, CacheShippingOrderRelatedData shippingReatedData, List<string> loadIds = null)
        {
            var o = shippingReatedData.GetOrder();
            var parter = shippingReatedData.GetParter();
            // Searches loads whose status is neither PartShipped nor Shipped and whose LOAD_UDF1
            // equals the order's customer name; a null partner searches with a null name.
            var p = SCM.WMS7.Service.Common.CommonMethod.BuildSearchParameters(9999,
                new ConditionItem { Field = "LOAD_STATUS", Value = new string[] { LoadOrderStatus.PartShipped.ToString(), LoadOrderStatus.Shipped.ToString() }, Method = QueryMethod.NotEqual },
                new ConditionItem { Field = "LOAD_UDF1", Value = parter?.CUSTOMER_NAME }
                );
            // An optional loadIds list further narrows the search to those loads.
            if (loadIds != null)
            {
                p.QueryModel.Items.Add(new ConditionItem { Field = "LOAD_ID", Method = QueryMethod.In, Value = loadIds });
            }
            var loadOrders = loadOrderService.SearchLoadOrder(p, "");
            if (loadOrders.Count > 0)
            {
                // LOAD_UDF4 holds the order a load was created for, as GetOrCreateLoadOrder sets
                // it.
                var orderIds = loadOrders.Select(n => n.LOAD_UDF4).ToList();
                var parterNew = shippingReatedData.GetParter();
                var transport = shippingReatedData.GetTransport();
                // The partner and transport may be null here, as in the null-conditional use a few
                // lines above.
                var customerAddess = parterNew?.CUSTOMER_ADDRESS;
                var carrierId = parterNew?.CARRIER_ID;
                var transportModeId = transport?.TRANSPORT_MODE_ID;
                // Keeps only loads whose originating order has the same carrier, customer address
                // and transport mode as this order. For example, if loads were made for orders X
                // and Y and only Y shares the carrier, only Y's load is returned.
                orderIds = _repo.GetQueryableByQuery<v_shipping_list>(n => orderIds.Contains(n.SHIPPING_ORDER_ID) &&
                   n.CARRIER_ID == carrierId &&
                   n.CUSTOMER_ADDRESS == customerAddess &&
                   n.TRANSPORT_MODE_ID == transportModeId
                   ).Select(n => n.SHIPPING_ORDER_ID).ToList();
                return loadOrders.Where(n => orderIds.Contains(n.LOAD_UDF4)).ToList();
            }
            // No open load for the customer gives an empty list, never null.
            return new List<LoadOrderQueryDTO>();
        }
        /// <summary>
        /// 检查装箱是否均匀
        /// </summary>
        /// <param name="scontainerQty"></param>
        /// <param name="scontainerCount"></param>
        private void CheckContainerCount(decimal scontainerQty, decimal scontainerCount)
        {
            // The quantity must divide evenly by the container count. For example, 12 and 4 pass,
            // while 10 and 4 leave 2 and throw. A count of 0 makes decimal % throw
            // DivideByZeroException before the business check.
            if (scontainerQty % scontainerCount != 0)
            {
                throw new BusinessException(string.Format(
                   C.R("CustomsDeclaration_000270"),
                     scontainerQty,
                     scontainerCount));
            }
        }
        /// <summary>
        /// 检查交接单号和订单是否匹配
        /// </summary>
        /// <param name="loadOrderService"></param>
        /// <param name="shippingReatedData"></param>
        private void CheckLoadIdMatchOrder(ILoadOrderService loadOrderService, CacheShippingOrderRelatedData shippingReatedData)
        {
            // With no loadId set, nothing is checked.
            if (!string.IsNullOrEmpty(loadId))
            {
                var order = GetLoadOrderByOrder(loadOrderService, shippingReatedData, false);
                if (order != null)
                {
                    // A load already linked to the order must be the given loadId, otherwise the
                    // mismatch is reported.
                    if (order.LOAD_ID != loadId)
                    {
                        throw new BusinessException(string.Format(
                   C.R("{0}[{1}]{2}[{3}]不匹配"),
                     C.R("LOAD_ID"),
                     loadId,
                     C.R("SHIPPING_ORDER_ID"),
                     shippingReatedData.OrderId));
                    }
                    //检查通过
                    return;
                }
                //检查是否存在于未出车的交接单里
                var loadOrders = GetLoadOrders(loadOrderService, shippingReatedData);
                // Otherwise the given loadId must be one of the open loads this order could join.
                if (loadOrders.Count == 0 || !loadOrders.Any(n => n.LOAD_ID == this.loadId))
                {
                    throw new BusinessException(string.Format(
                                  C.R("{0}[{1}]{2}[{3}]不匹配"),
                                    C.R("LOAD_ID"),
                                    loadId,
                                    C.R("SHIPPING_ORDER_ID"),
                                    shippingReatedData.OrderId));
                }
            }
        }
        #endregion
    }

}
