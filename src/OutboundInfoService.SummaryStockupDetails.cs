/*
 * Merges detail lines within one shipping order that share a SKU and identical lot attributes into
 * a single summary line, but only for customers whose SHIPPING_LOT_KINDS_QTY is above zero. The
 * customer of each order comes from shipping_trade_partner rows. The lot attributes come from
 * shipping_detail_lot rows, matched by order id and line id. Merged lines are replaced in the
 * caller's list by their summary, and the returned dictionary maps each summary back to the lines
 * it absorbed.
 */
using AutoMapper;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using MySqlConnector;
using Newtonsoft.Json;
using Quantum.Applications;
using Quantum.Applications.Automation;
using Quantum.Applications.Collections;
using Quantum.Applications.Configuration;
using Quantum.Applications.Maths;
using Quantum.Authority;
using Quantum.Authority.Common;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.ServiceContract;
using Quantum.FrameWorkCore.BusinessService;
using Quantum.FrameWorkCore.BusinessService.Cloud;
using Quantum.FrameWorkCore.BusinessService.CommonServices;
using Quantum.FrameWorkCore.BusinessService.Integration;
using Quantum.FrameWorkCore.BusinessService.Log;
using Quantum.FrameWorkCore.BusinessService.Message;
using Quantum.FrameWorkCore.BusinessService.Monitoring;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.Environment;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.FileService;
using Quantum.FrameWorkCore.Helpers;
using Quantum.FrameWorkCore.Helpers.Excel;
using Quantum.FrameWorkCore.Helpers.Number;
using Quantum.FrameWorkCore.Sections;
using SCM.Contract.Cloud;
using SCM.Contract.Common;
using SCM.Contract.Common.Helper;
using SCM.Contract.Common.LogTitle;
using SCM.Contract.Configration.IService;
using SCM.Contract.ConvertValue;
using SCM.Contract.Log;
using SCM.Contract.Message;
using SCM.Contract.Mobile;
using SCM.Contract.RoleManage;
using SCM.Contract.TMS7;
using SCM.Contract.TMS7.IService;
using SCM.Contract.WebApi;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Business;
using SCM.WMS7.DTO.Collection;
using SCM.WMS7.DTO.Export;
using SCM.WMS7.DTO.Import;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Helper;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Web;
using System.Xml.Serialization;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 出库相关
    /// </summary>
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        #region 核心业务方法
        /// <summary>
        /// Returns null, leaving shippingOrderDetails untouched, when no order has a customer id or
        /// when none of those customers has a positive SHIPPING_LOT_KINDS_QTY. Otherwise it returns
        /// a dictionary, possibly empty, and changes shippingOrderDetails in place.
        /// </summary>
        private Dictionary<shipping_order_detail, List<shipping_order_detail>> SummaryStockupShippingOrderDetails(CrudRepositoryBase crud, List<string> shippingOrderIds, List<shipping_order_detail> shippingOrderDetails)
        {
            /* 汇总拣货订单 */
            Dictionary<shipping_order_detail, List<shipping_order_detail>> mergedStockupPickingDetails = null;
            // Maps order id to customer id and skips partner rows with a null or empty customer.
            // ToDictionary needs at most one such row per order, because a repeated order id
            // throws.
            Dictionary<string, string> tradePartners = crud.GetQueryableByQuery<shipping_trade_partner>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID) && !string.IsNullOrEmpty(n.CUSTOMER_ID), false)
                                                             .Select(n => new { n.SHIPPING_ORDER_ID, n.CUSTOMER_ID })
                                                             .ToList()
                                                             .ToDictionary(n => n.SHIPPING_ORDER_ID, n => n.CUSTOMER_ID);
            // Only the customer ids are used from here on; the order keys of the dictionary are
            // not read again.
            List<string> customerIds = tradePartners.Select(n => n.Value).Distinct().ToList();
            if (customerIds.Count > 0)
            {
                List<customer> customers = crud.GetByQuery<customer>(n => customerIds.Contains(n.CUSTOMER_ID));
                // A missing SHIPPING_LOT_KINDS_QTY counts as zero, so only customers with a
                // positive value take part in merging.
                List<string> summaryCustomerIds = customers.Where(n => n.SHIPPING_LOT_KINDS_QTY.GetValueOrDefault() > 0).Select(n => n.CUSTOMER_ID).ToList();
                if (summaryCustomerIds.Count > 0)
                {
                    // Created before any merge is found, so from here on the method returns a
                    // non-null dictionary even when nothing merges.
                    mergedStockupPickingDetails = new Dictionary<shipping_order_detail, List<shipping_order_detail>>();
                    // Fetches every order linked to the qualifying customers, not only the orders
                    // passed in. The next filter against shippingOrderDetails narrows this back to
                    // the lines supplied.
                    List<string> summaryShippingOrderIds = crud.GetQueryableByQuery<shipping_trade_partner>(n => summaryCustomerIds.Contains(n.CUSTOMER_ID), false)
                                                                .Select(n => n.SHIPPING_ORDER_ID)
                                                                .ToList();
                    List<shipping_order_detail> summaryShippingOrderDetails = shippingOrderDetails.Where(n => summaryShippingOrderIds.Contains(n.SHIPPING_ORDER_ID)).ToList();
                    // Matches lot rows on the composite key of order id and line id, so one query
                    // loads the lots for all candidate lines.
                    SearchParameters parameters = CommonMethod.BuildKeyOrGroupSearchParameters<shipping_order_detail>(summaryShippingOrderDetails, (field, d) =>
                    {
                        return field switch
                        {
                            nameof(shipping_order_detail.SHIPPING_ORDER_ID) => d.SHIPPING_ORDER_ID,
                            _ => (object)d.LINE_ID,
                        };
                    }, true, nameof(shipping_order_detail.SHIPPING_ORDER_ID), nameof(shipping_order_detail.LINE_ID));
                    List<shipping_detail_lot> shippingDetailLots = crud.GetByPage<shipping_detail_lot>(parameters, "").ToList();
                    foreach (IGrouping<string, shipping_order_detail> sod in summaryShippingOrderDetails.GroupBy(n => n.SHIPPING_ORDER_ID))
                    {
                        string shippingOrderId = sod.Key;
                        // Lines can merge only within the same order and the same SKU. A SKU with
                        // a single line in an order is left as it is.
                        foreach (IGrouping<string, shipping_order_detail> soDetails in sod.ToList().GroupBy(n => n.SKU_ID))
                        {
                            if (soDetails.Count() != 1)
                            {
                                List<Tuple<string, shipping_order_detail>> registeredDetails = new List<Tuple<string, shipping_order_detail>>();
                                foreach (shipping_order_detail detail in soDetails)
                                {
                                    // Takes the lot row for this exact order and line. If there is
                                    // none, lot is null and is still passed to the mapper.
                                    shipping_detail_lot lot = shippingDetailLots.FirstOrDefault(n => n.SHIPPING_ORDER_ID == shippingOrderId && n.LINE_ID == detail.LINE_ID);
                                    string key = CommonMethod.GenerateUniqueKey<LotAttributeDTO>(WmsAutoMapper.Mapper.Map<shipping_detail_lot, LotAttributeDTO>(lot));    /* 唯一性标识key值 */
                                    registeredDetails.Add(new Tuple<string, shipping_order_detail>(key, detail));
                                }
                                // A key held by just one line is skipped, so that line stays in
                                // the list unchanged.
                                foreach (IGrouping<string, Tuple<string, shipping_order_detail>> lg in registeredDetails.GroupBy(n => n.Item1).Where(n => n.Count() > 1))
                                {
                                    shipping_order_detail first = lg.First().Item2;
                                    List<shipping_order_detail> items = lg.Select(n => n.Item2).ToList();  /* 明细项 */
                                    // Mapping creates a new copy of the first line, so its line id
                                    // and other fields carry over while the original object in
                                    // items stays unaltered.
                                    shipping_order_detail summaryDetail = WmsAutoMapper.Mapper.Map<shipping_order_detail, shipping_order_detail>(first);
                                    // Each quantity is the sum over the grouped lines; for
                                    // example, ORDER_QTY values of 5 and 3 give 8 on the summary.
                                    summaryDetail.ORDER_QTY = items.Sum(n => n.ORDER_QTY);
                                    summaryDetail.ORIGINAL_QTY = items.Sum(n => n.ORIGINAL_QTY);
                                    summaryDetail.ALLOCATED_QTY = items.Sum(n => n.ALLOCATED_QTY);
                                    summaryDetail.PICKED_QTY = items.Sum(n => n.PICKED_QTY);
                                    summaryDetail.SHIPPED_QTY = items.Sum(n => n.SHIPPED_QTY);
                                    summaryDetail.STOCKUP_QTY = items.Sum(n => n.STOCKUP_QTY);
                                    // The group's original lines are kept as the value so that the
                                    // summary can be traced back to them.
                                    mergedStockupPickingDetails.Add(summaryDetail, items);
                                }
                            }
                        }
                    }
                    // Runs only after all groups are built, so shippingOrderDetails is not changed
                    // while it is still being grouped.
                    foreach (KeyValuePair<shipping_order_detail, List<shipping_order_detail>> mergedStockupPickingDetail in mergedStockupPickingDetails)
                    {
                        foreach (shipping_order_detail item in mergedStockupPickingDetail.Value)
                        {
                            // Removing the originals and appending the summary leaves one line per
                            // merged group. The summaries land at the end of the list, not where
                            // the originals were.
                            shippingOrderDetails.Remove(item);
                        }
                        shippingOrderDetails.Add(mergedStockupPickingDetail.Key);
                    }
                }
            }
            return mergedStockupPickingDetails;
        }



        #endregion
    }
}
