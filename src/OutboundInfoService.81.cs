/*
 * This code updates shipping-order data. UsingWhUomId collects the detail lines that carry both a
 * pack id and a unit id, passes them to the base-info service to convert the unit id, and writes
 * the results back onto the lines. The two save methods each load every targeted row in one query.
 * For each input they map its fields onto the matching entity, stamp it with AutoFillModelData and
 * commit it on its own. A failure resets the unit of work and adds an "N" result, so the returned
 * list holds only failures.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Dapper;
using EVDERIX.Service.Common;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.Core.Helpers.Extensions;
using Quantum.Framework.Core.NetCore.Helpers;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Helpers;
using Quantum.FrameWorkCore.Helpers.Extensions;
using Quantum.FrameWorkCore.Helpers.ScrodCollect;
using Quantum.FrameWorkCore.Models.Extensions;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Configration.IService;
using SCM.Contract.Configration.IService.Proxy;
using SCM.Contract.Configration.Models;
using SCM.Contract.Configration.Service;
using SCM.Contract.Configration.Service.AbleMail;
using SCM.Contract.Configration.Service.Proxy;
using SCM.Contract.ConvertValue;
using SCM.Contract.Message.Service.Proxy;
using SCM.Contract.WebApi.DTO.Edit;
using SCM.Contract.WebApi.DTO.Query;
using SCM.Contract.Common.IService;
using SCM.Contract.Common.IService.Proxy;
using SCM.Contract.Common.Models;
using SCM.Contract.RoleManage;
using SCM.Contract.RoleManage.IService.Proxy;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.Service.Proxy;
using SCM.Framework.AspectCut;
using SCM.Integrated.AbleMail;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using s = SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Flow;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Validation;
using SCM.Contract.WMS7.BackGroundTask;
using Console = System.Console;
using Ssc_CrudRepository = SCM.WMS7.Model.Models.Ssc_CrudRepository;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.ServiceModel;
using UnitOfWork = Quantum.FrameWorkCore.EFEx.UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>;
using FluentFTP;
using SCM.WMS7.DTO.Ele.CALDELIN.Request;
using SCM.WMS7.DTO.Ele.CALDELIN.Response;
using SCM.WMS7.DTO.Ele;
using SCM.WMS7.DTO.Ele.BririRen.Request;
using SCM.WMS7.DTO.Ele.BririRen.Response;
using SCM.Contract.TMS7.Service.Proxy;
using SCM.TMS7.DTO.Query.Admin;
using SCM.TMS7.DTO.Edit.Wild;
using SCM.WMS7.DTO.Statistics;
using SCM.TMS7.DTO.Edit.Admin;
using SCM.WMS7.Service.BackGroundTask.Enum;
using Panda.QueryableToWebApi;
using System.ServiceModel.Channels;
using Binding = System.ServiceModel.Channels.Binding;
using System.ServiceModel.Security;
using SCM.Contract.Common;
using SCM.Contract.TMS7;
using SCM.Contract.Mobile.DTO.Edit;
using SCM.Contract.Mobile.DTO.Other;
using SCM.Contract.Mobile.DTO.Query;
namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        #region 兼容发货单
        
        /// <summary>
        /// 批量换算发货单明细的商品单位ID
        /// </summary>
        /// <param name="shipping"></param>
        /// <param name="unity"></param>
        public void UsingWhUomId(ShippingOrderEditDTO shipping, IWmsWorkContext unity)
        {
            // A null order or a null detail list returns without changing anything.
            if (shipping is null || shipping.ShippingOrderDetailList is null)
            {
                return;
            }
            // Only lines with both PACK_ID and UOM_ID take part; the other lines keep their UOM_ID
            // untouched.
            var validSSCDetails = shipping.ShippingOrderDetailList.Where(n => !string.IsNullOrEmpty(n.PACK_ID) && !string.IsNullOrEmpty(n.UOM_ID)).ToList();
            if (validSSCDetails.Count > 0)
            {
                // The dictionary keys are the detail objects, so each PackDetailPrimaryInfo stays
                // paired with the line it was built from.
                var details = validSSCDetails.ToDictionary(n => n, n => new PackDetailPrimaryInfo { PACK_ID = n.PACK_ID, UOM_ID = n.UOM_ID });
                // The service receives the same info instances that the dictionary holds, so any
                // UOM_ID it sets on them is visible through details.Values.
                unity.Resolve<IBaseInfoService>().UsingWhUomId(details.Values.ToList());
                foreach (var item in details)
                {
                    // This copies whatever UOM_ID each info object holds after the call back onto
                    // its own detail line.
                    item.Key.UOM_ID = item.Value.UOM_ID;
                }
            }
        }

        /// <summary>
        /// 保存发货单行明细
        /// </summary>
        /// <param name="shippingOrderDetailQueryDTOs">更新数据</param>
        /// <returns></returns>
        public List<SyncResult> SaveUpdateShippingOrderDetails(List<ShippingOrderDetailQueryDTO> shippingOrderDetailQueryDTOs)
        {
            List<SyncResult> results = new List<SyncResult>();
            var ssc_CrudRepository = Unity.Resolve<Ssc_CrudRepository>();
            UnitOfWork uow = Unity.Resolve<UnitOfWork>();
            // Order ids and line ids are collected as separate sets, so the query can load extra
            // rows. For example, inputs (A,1) and (B,2) would also load (A,2) if it exists. The
            // exact pair match below picks the correct row.
            List<string> orderIds = shippingOrderDetailQueryDTOs.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
            // A null LINE_ID becomes 0 in the filter, but the pair match below compares against
            // the null value and finds no row, so that input ends up as a failure result.
            List<decimal> lineIds = shippingOrderDetailQueryDTOs.Select(s => s.LINE_ID.GetValueOrDefault()).Distinct().ToList();
            var ssc_order_details = ssc_CrudRepository.GetByQuery<shipping_order_detail>(c => orderIds.Contains(c.SHIPPING_ORDER_ID) && lineIds.Contains(c.LINE_ID));
            var ssc_detail_udfs = ssc_CrudRepository.GetByQuery<shipping_detail_udf>(c => orderIds.Contains(c.SHIPPING_ORDER_ID) && lineIds.Contains(c.LINE_ID));
            foreach (var item in shippingOrderDetailQueryDTOs)
            {
                try
                {
                    var ssc_order_detail = ssc_order_details.FirstOrDefault(l => l.LINE_ID == item.LINE_ID && l.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID);
                    if (ssc_order_detail == null)
                    {
                        // A missing detail row throws inside the try block, so it becomes one
                        // failure result and the rest of the batch still runs.
                        throw new Exception(string.Format(C.R("OutboundInfoService_000355"), item.SHIPPING_ORDER_ID, item.LINE_ID));
                    }
                    var ssc_detail_udf = ssc_detail_udfs.FirstOrDefault(l => l.LINE_ID == item.LINE_ID && l.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID);

                    // An existing extension row is updated in place; otherwise a new one is filled
                    // and inserted.
                    if (ssc_detail_udf != null)
                    {
                        // Here the fill runs before MapData, so mapped input values win for any
                        // field both of them set. For the detail row below, the order is reversed.
                        AutoFillModelData(ssc_detail_udf);
                        CommonMethod.MapData(item, ssc_detail_udf);
                    }
                    else
                    {
                        ssc_detail_udf = new shipping_detail_udf();
                        AutoFillModelData(ssc_detail_udf);
                        CommonMethod.MapData(item, ssc_detail_udf);
                        ssc_CrudRepository.Insert(ssc_detail_udf);
                    }
                    CommonMethod.MapData(item, ssc_order_detail);
                    AutoFillModelData(ssc_order_detail);
                    // Committing per item keeps items that were already saved when a later item
                    // fails.
                    uow.Commit(true);
                }
                catch (Exception ex)
                {
                    // Pending changes from the failed item are discarded here, so the next item's
                    // commit does not carry them along.
                    uow.ResetAndReload();
                    // The message starts with the order and line id, followed by the exception
                    // text.
                    results.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = $"{string.Format(C.R("OutboundInfoService_000356"), item.SHIPPING_ORDER_ID, item.LINE_ID)}{ex.Message}" });
                }
            }
            // An empty list means every item was saved; an empty input also gives an empty list.
            return results;
        }
        /// <summary>
        /// 保存南京特殊出库商品信息
        /// </summary>
        /// <param name="shippingOrders">出库单</param>
        /// <returns></returns>
        public List<SyncResult> SaveTELDEFENShippingOrders(List<ShippingOrderDTO> shippingOrders)
        {
            List<SyncResult> results = new List<SyncResult>();
            var ssc_CrudRepository = Unity.Resolve<Ssc_CrudRepository>();
            UnitOfWork uow = Unity.Resolve<UnitOfWork>();
            List<string> orderIds = shippingOrders.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
            // All requested orders are loaded in one query and then matched in memory by
            // SHIPPING_ORDER_ID.
            var ssc_orders = ssc_CrudRepository.GetByQuery<shipping_order>(c => orderIds.Contains(c.SHIPPING_ORDER_ID));
            foreach (var item in shippingOrders)
            {
                try
                {
                    var ssc_order = ssc_orders.FirstOrDefault(l => l.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID);
                    if (ssc_order == null)
                    {
                        // A missing order throws inside the try block, so it becomes a failure
                        // result instead of stopping the loop.
                        throw new Exception(string.Format(C.R("OutboundInfoService_000357"), item.SHIPPING_ORDER_ID));
                    }
                    CommonMethod.MapData(item, ssc_order);
                    AutoFillModelData(ssc_order);
                    // Each order is committed on its own, so one bad order does not undo the
                    // orders saved before it.
                    uow.Commit(true);
                }
                catch (Exception ex)
                {
                    // Resetting clears the failed order's pending changes before the next commit.
                    // Unlike the detail method, the error text here is only the exception message.
                    uow.ResetAndReload();
                    results.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message });
                }
            }
            return results;
        }
        #endregion        
    }
}
