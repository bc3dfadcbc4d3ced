/*
 * Merges shipping order detail lines that share an order, a SKU and a lot-attribute key into one
 * summed line, but only for orders whose customer has a positive SHIPPING_LOT_KINDS_QTY. The
 * method reads trade partners and customers to find the qualifying orders, then loads each
 * detail's lot row to build its key. It changes the caller's detail list in place, swapping each
 * merged set for its summary line. It returns a map from each summary line to the originals it
 * replaced, or null when no customer qualifies.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.Framework.Core.Redis;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.ObjectSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchType;
using Quantum.FrameWorkCore.EFEx.Extentions;
using SCM.Contract.Cloud.LilyV2;
using SCM.Contract.Common;
using SCM.Contract.Log.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Command;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.IFlume;
using SCM.WMS7.Service.IService.IMagic;
using SCM.WMS7.Service.SubService.IService;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using WmsAutoMapper;

namespace SCM.WMS7.Service.CustomsDeclaration
{
	public partial class MIVETROService : BaseService, IMLILYService
	{
    private Dictionary<shipping_order_detail, List<shipping_order_detail>> SummaryStockupShippingOrderDetails(
      CrudRepositoryBase crud, List<string> shippingOrderIds, List<shipping_order_detail> shippingOrderDetails)
    {
      // Stays null unless a qualifying customer is found, so callers get null rather than an empty
      // map in that case.
      Dictionary<shipping_order_detail, List<shipping_order_detail>> summaryShippingOrderDetailGroups = null;

      // 获取客户订单交易伙伴对应的客户
      var shippingOrderCustomers = crud.GetQueryableByQuery<shipping_trade_partner>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID) && !string.IsNullOrEmpty(n.CUSTOMER_ID), false).Select(n => new { n.SHIPPING_ORDER_ID, n.CUSTOMER_ID }).ToList()
        .ToDictionary(n => n.SHIPPING_ORDER_ID, n => n.CUSTOMER_ID);
      var customerIds = shippingOrderCustomers.Select(n => n.Value).Distinct().ToList();
      if (customerIds.Count > 0)
      {
        // 查找客户的SHIPPING_LOT_KINDS_QTY
        var customers = crud.GetByQuery<customer>(n => customerIds.Contains(n.CUSTOMER_ID), true, false);
        var summaryCustomerIds = customers.Where(n => n.SHIPPING_LOT_KINDS_QTY.GetValueOrDefault() > 0).Select(n => n.CUSTOMER_ID).ToList();
        if (summaryCustomerIds.Count > 0)
        {
          summaryShippingOrderDetailGroups = new Dictionary<shipping_order_detail, List<shipping_order_detail>>();

          // 获取使用出库单明细的Key汇总发运订单集合
          var summaryShippingOrderIds = crud.GetQueryableByQuery<shipping_trade_partner>(n => summaryCustomerIds.Contains(n.CUSTOMER_ID), false).Select(n => n.SHIPPING_ORDER_ID).ToList();
          var searchShippingOrderDetails = shippingOrderDetails.Where(n => summaryShippingOrderIds.Contains(n.SHIPPING_ORDER_ID)).ToList();

          // 出库单明细
          var searchParameters = CommonMethod.BuildKeyOrGroupSearchParameters(searchShippingOrderDetails, (field, d) =>
          {
            if (field == nameof(shipping_order_detail.SHIPPING_ORDER_ID))
              return d.SHIPPING_ORDER_ID;
            else
              return d.LINE_ID;
          }, true, nameof(shipping_order_detail.SHIPPING_ORDER_ID), nameof(shipping_order_detail.LINE_ID));
          var shippingDetailLots = crud.GetByPage<shipping_detail_lot>(searchParameters, "", false).ToList();

          // 按发运订单分组
          var orderDetailsGroups = searchShippingOrderDetails.GroupBy(n => n.SHIPPING_ORDER_ID);
          foreach (var orderDetailsGroup in orderDetailsGroups)
          {
            var shippingOrderId = orderDetailsGroup.Key;

            // 按SKU分组
            var skuGroups = orderDetailsGroup.ToList().GroupBy(n => n.SKU_ID);
            foreach (var skuGroup in skuGroups)
            {
              // A SKU with only one line in the order has nothing to merge with.
              if (skuGroup.Count() == 1)
                continue;

              var lots = new List<Tuple<string, shipping_order_detail>>();
              foreach (var detail in skuGroup)
              {
                // The lot row is matched by order and line, and its attributes are turned into a
                // key string, so lines with identical lot attributes get equal keys.
                var detailLot = shippingDetailLots.FirstOrDefault(n => n.SHIPPING_ORDER_ID == shippingOrderId && n.LINE_ID == detail.LINE_ID);
                var keyValue = CommonMethod.GenerateUniqueKey(Mapper.Map<shipping_detail_lot, LotAttributeDTO>(detailLot));
                lots.Add(new Tuple<string, shipping_order_detail>(keyValue, detail));
              }
              var l2Defines = lots.GroupBy(n => n.Item1).Where(n => n.Count() > 1).ToList();
              // 如果同一SKU存在批次键值内容相同的情况，则汇总生成一行新的出库单明细
              if (l2Defines.Count > 0)
              {
                foreach (var l2 in l2Defines)
                {
                  var newDetail = l2.First().Item2;
                  var oldDetails = l2.Select(n => n.Item2).ToList();
                  // Maps the first line onto a new object, so the summary line takes that line's
                  // other fields while the original stays untouched and can be removed later.
                  var targetLine = Mapper.Map<shipping_order_detail, shipping_order_detail>(newDetail);
                  // Each quantity is the sum over the merged lines; for example, ORDER_QTY values
                  // of 5 and 3 give 8.
                  targetLine.ORDER_QTY = oldDetails.Sum(n => n.ORDER_QTY);
                  targetLine.ORIGINAL_QTY = oldDetails.Sum(n => n.ORIGINAL_QTY);
                  targetLine.ALLOCATED_QTY = oldDetails.Sum(n => n.ALLOCATED_QTY);
                  targetLine.PICKED_QTY = oldDetails.Sum(n => n.PICKED_QTY);
                  targetLine.SHIPPED_QTY = oldDetails.Sum(n => n.SHIPPED_QTY);
                  targetLine.STOCKUP_QTY = oldDetails.Sum(n => n.STOCKUP_QTY);
                  summaryShippingOrderDetailGroups.Add(targetLine, oldDetails);
                }
              }
            }
          }

          // Removes each merged original from the caller's list and appends the summary line at
          // the end, so the list's order changes.
          foreach (var summaryShippingOrderDetailGroup in summaryShippingOrderDetailGroups)
          {
            // 移除合并物料项
            foreach (var shippingOrderDetail in summaryShippingOrderDetailGroup.Value)
            {
              shippingOrderDetails.Remove(shippingOrderDetail);
            }
            // 添加汇总物料项
            shippingOrderDetails.Add(summaryShippingOrderDetailGroup.Key);
          }
        }
      }

      // The map lets the caller trace each summary line back to the lines it replaced.
      return summaryShippingOrderDetailGroups;
    }
  }
}
