/*
 * Finds outbound shipping orders that are ready for picking, filtered by pick doors, pick areas
 * and order numbers. It builds one set of search conditions on stockup and order status. It then
 * searches by door. If that finds nothing, it searches for orders whose stockup details sit at the
 * areas' locations with quantity still to pick. Door and area results are then intersected,
 * narrowed by the given order numbers, and returned as DTOs with minimum-value dates set to null.
 * One SearchParameters object is reused for both searches, so conditions added for the door search
 * stay in place for the area search.
 */
using Dapper;
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Base;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework.WebApp;
using Quantum.Framework.WebApp.OperationAudit;
using SCM.Contract.WebApi.DotNetCore.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.FastJoin;
using System.Data;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.DataBase.Object;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, SCM.WMS7.Service.IService.IBaseInfoService, SCM.WMS7.Service.IService.IInternalBaseInfoService
    {
        
       //出库拣货单查询
       public  List<ShippingOrderQueryDTO> GetShippingOrderListByQuery(List<string> pickDoorlist, List<string> pickAreaidlist,List<string> shippingOrderids)
        {
            var _crud = this.unity.Resolve<CrudRepositoryBase>();
            var service = this.unity.Resolve<IShippingService>();

            SearchParameters parameters = new SearchParameters();
            // Each search returns a single page of at most 9999 rows.
            parameters.PageInfo.PageSize = 9999;
            var stockups = new List<int>() { OrderStockupStatus.PartStockup, OrderStockupStatus.Stockup };//备货
            var orderstatus = new List<int>() { OrderStatus.New, OrderStatus.PartAllocated, OrderStatus.Allocated, OrderStatus.PartPicked };//单据状态

            // This condition and the next share the OrGroup value STOCKUP, while the order-status
            // condition below has no group.
            parameters.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "STOCKUP_STATUS_SC",
                Method = QueryMethod.Contained,
                Value = stockups.ToArray(),
                OrGroup = "STOCKUP"
            });

            parameters.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "TOTAL_STOCKUP_QTY",
                Method = QueryMethod.Equals,
                Value = "0",
                OrGroup = "STOCKUP"
            });

            parameters.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "ORDER_STATUS_SC",
                Method = QueryMethod.Contained,
                Value = orderstatus.ToArray()
            });

            List<ShippingOrderQueryDTO> ShippingOrders = new List<ShippingOrderQueryDTO>();
            var resultStock = new List<shipping_stockup_detail>();
            //拣货区查询条件
            if (!pickAreaidlist.IsEmpty())
            {
                // Each area id is expanded to its list of locations and the lists are flattened
                // into one; duplicate locations are removed below.
                var locDto = pickAreaidlist.SelectMany(areaId => this.unity.Resolve<ILocationService>().GetLocationDtoList(areaId, null, null)).ToList();

                if (locDto != null && locDto.Count > 0)
                {
                    var loclist = locDto.Select(q => q.LOC).Distinct().ToList();
                    if (loclist.Any())
                    {
                        // Only stockup rows with quantity still to pick are kept: stockup 10 and
                        // picked 4 leaves 6 and is kept, while stockup 10 and picked 10 leaves 0
                        // and is dropped.
                        resultStock = _crud.GetByQuery<shipping_stockup_detail>(s => loclist.Contains(s.LOC) && (s.STOCKUP_QTY - s.PICKED_QTY) > 0);
                    }
                    
                }
            }
            // The first search runs only when doors are given; if there are no doors and no
            // matching area stock, no search runs and an empty list is returned.
            if (!pickDoorlist.IsEmpty())
            {
                parameters.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "DOOR",
                    Method = QueryMethod.Contained,
                    Value = pickDoorlist.ToArray()
                });
                ShippingOrders = service.Search(parameters);
            }
            // The area search runs only when the door search found nothing; if doors were given,
            // the DOOR condition is still in parameters, so this search matches orders that fit
            // both the doors and the area stock.
            if (resultStock.Any() && ShippingOrders.Count<1)
            {
                var ids=resultStock.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                parameters.QueryModel.Items.Add(new ConditionItem() 
                { 
                    Field = "SHIPPING_ORDER_ID",
                    Method = QueryMethod.Contained,
                    Value = ids.ToArray()
                });
                ShippingOrders = service.Search(parameters);
            }

            // When both door and area filters are given, the result is narrowed to orders in both
            // sets; if the intersection is empty the result is cleared.
            if (!pickDoorlist.IsEmpty() && !pickAreaidlist.IsEmpty() && resultStock.Any())
            {
                var ids = resultStock.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                // When the door search did return orders, the area stock was not part of any
                // search, so it is applied here by comparing order ids.
                if (ShippingOrders.Any()) {
                    var doorids = ShippingOrders.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                    var OrderIds = doorids.Intersect(ids).ToList();
                    ShippingOrders = ShippingOrders.Where(q => OrderIds.Contains(q.SHIPPING_ORDER_ID)).ToList();
                }
            }

            // Order numbers only narrow an existing result; if none of them match, the list is
            // returned empty.
            if (!shippingOrderids.IsEmpty() && ShippingOrders.Any())
            {
                var ids = ShippingOrders.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();

                // For example, found orders A, B and C with requested orders B and D leave only B.
                var OrderIds = ids.Intersect(shippingOrderids).ToList();

                ShippingOrders = ShippingOrders.Where(q => OrderIds.Contains(q.SHIPPING_ORDER_ID)).ToList();
            }
            var result = new List<ShippingOrderQueryDTO>();
            foreach (var item in ShippingOrders)
            {
                var querydto = item.ToConvertValue<ShippingOrderQueryDTO>();
                // Dates left at DateTime.MinValue are treated like missing ones and set to null,
                // so callers see no date rather than the minimum value.
                if (querydto.REQUEST_SHIP_DATE==null|| querydto.REQUEST_SHIP_DATE == DateTime.MinValue)
                {
                    querydto.REQUEST_SHIP_DATE=null;
                }
                if (querydto.ACTUAL_SHIP_DATE == null || querydto.ACTUAL_SHIP_DATE == DateTime.MinValue)
                {
                    querydto.ACTUAL_SHIP_DATE = null;
                }
                if (querydto.REQUEST_ARRIVAL_DATE == null || querydto.REQUEST_ARRIVAL_DATE == DateTime.MinValue)
                {
                    querydto.REQUEST_ARRIVAL_DATE = null;
                }
                result.Add(querydto);
            }
            return result;
        }



    }
}
