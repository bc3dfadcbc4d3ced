/*
 * Writes customer groups and requested dates received for shipping orders into the warehouse data,
 * and returns one result per input item. It loads every matching order and its UDF, detail and
 * trade-partner rows in bulk, then handles each item in turn through the shared unit of work. When
 * the warehouse sets a SKU in WHCONFIGUDF3, it also adds or removes a detail line for that SKU,
 * based on the customer group's code. A failing item has its own staged changes detached and is
 * reported with IS_OK "N". All remaining changes are committed once after the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SCM.WMS7.Core.Log;
using SCM.WMS7.DTO.Application;
using SCM.WMS7.DTO.BaseInfo;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Data;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using System.Collections.Concurrent;
using ALNENEX.SCM.PrintService.DTO;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.Configration.DTO.Query;
using SCM.Configration.DTO.Tree;
using SCM.RoleManage.DTO;
using ZXing;
using System.Xml.Serialization;
using SCM.WMS7.Proxy;
using SCM.WMS7.Service.IRepository.Ouboun;
using SCM.WMS7.DTO.Api;
using MongoDB.Bson;
using SCM.Inventory.DTO.Query.Extend;
using SCM.Inventory.DTO.Query.Base;
using ICSharpCode.SharpZipLib.Zip;
using SCM.EAI.DTO.DataSync.RensaLix;
using Dapper;
using SCM.WMS7.DTO.Other;
using SCM.RoleManage.Proxy;
using System.Data;
using SCM.WMS7.Proxy.ThirdParty;
using Quantum.FrameWorkCore.ConverterHelper;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Utils.Cache;
using Quantum.Applications;
using log4net;
using Quantum.Framework;
using SCM.WMS7.DTO.Other.BaseInfo;
using SCM.WMS7.Service.BaseRule;
using SCM.WMS7.Service.Common.Cancellation;
using SCM.WMS7.Service.Helper;
using SCM.WMS7.Service.Resources.Lang;
using SCM.Contract.WMS7.IService;
using SCM.Configration.Proxy;
using SCM.WMS7.DTO.Other.Base;
using SCM.Contract.WebWork.IService;
using System.Linq.Expressions;
using MySqlConnector;
using SCM.WMS7.Proxy.DataSyncMessage;
using SCM.CRM.DTO.Message;
using SCM.WMS7.Service.Repository;
using SCM.WMS7.Core;
using SCM.WMS7.DTO.ControlModel;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础信息
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// TMS同步客户组
        /// </summary>
        /// <param name="data"></param>
        /// <param name="unity"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public List<SyncResult> UpdateShippingOrderByCustomerGroup(List<ShippingOrderDaiBanArgsDTO> data, IWmsWorkContext unity, WHConfigQueryDTO wh = null)
        {
            // Each item adds exactly one entry, in input order: early success for an order without
            // lines, normal success, or failure from the catch.
            List<SyncResult> returns = new List<SyncResult>();

            // The unit of work's DataContext change tracker is used for the per-item snapshot, for
            // the rollback in the catch and for the single commit at the end.
            UnitOfWork<scmwmsContext> uof = unity.Resolve<UnitOfWork<scmwmsContext>>();
            CrudRepositoryBase ext = unity.Resolve<CrudRepositoryBase>();
            var commonMethd = new SCM.WMS7.Service.Common.CommonMethod();
            // Distinct removes duplicates, and empty soUdf26 values are skipped, so the order
            // query gets one key per value.
            var extOrderIds = data.Select(x => x.externalOrderId).Concat(data.Where(x => !StringHelper.IsEmpty(x.soUdf26)).Select(x => x.soUdf26)).Distinct().ToList();
            // Orders are loaded by the externalOrderId and soUdf26 values in the batch, so a
            // soUdf26 lookup finds its order as well.
            List<shipping_order> shippingorderInfo = ext.GetByQuery<shipping_order>(x => extOrderIds.Contains(x.EXTERNAL_ORDER_ID));
            // The related rows are preloaded per order ID, so the loop finds them in memory
            // instead of querying once per item.
            var shippingOrderIds = shippingorderInfo.Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList();
            List<shipping_udf> shippingudfs = ext.GetByQuery<shipping_udf>(x => shippingOrderIds.Contains(x.SHIPPING_ORDER_ID));
            List<shipping_order_detail> shippingDetails = ext.GetByQuery<shipping_order_detail>(x => shippingOrderIds.Contains(x.SHIPPING_ORDER_ID));
            List<shipping_trade_partner> shippingtradepartners = ext.GetByQuery<shipping_trade_partner>(x => shippingOrderIds.Contains(x.SHIPPING_ORDER_ID));

            // The warehouse config is resolved from the context only when the caller passes none.
            // An empty WHCONFIGUDF3 turns off the whole SKU line step below.
            if (wh == null) wh = unity.Resolve<WHConfigQueryDTO>();

            sku unitInfo = null;

            var skulist = new List<sku>();
            if (!string.IsNullOrEmpty(wh.WHCONFIGUDF3))
            {
                // These sku rows are loaded once for all items. The first of them later supplies
                // the name, owner and pack of any added line.
                skulist = ext.GetByQuery<sku>(x => x.SKU_ID == wh.WHCONFIGUDF3).ToList();
            }

            // Customer-group codes are read once as a single page of at most 9999 rows, sorted by
            // CodeID, and the items are matched against that list.
            var paras = new Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters
            {
                PageInfo = new Quantum.FrameWorkCore.EFEx.DynamicSearch.PageInfo { CurrentPage = 1, PageSize = 9999, SortField = "CodeID" }
            };
            paras.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "CodeType",
                Method = QueryMethod.Equal,
                Value = "CustomerGroup"
            });
            List<PrivateSysCodeQueryDTO> piclList = SCMConfigrationClinet.GetInstance().GetQueryPrivateSysCodeList(ref paras);
            foreach (var item in data)
            {
                // Changes already pending belong to earlier items; a failing item takes back only its own.
                var pending = uof.DataContext.ChangeTracker.Entries().Where(e => e.State != Microsoft.EntityFrameworkCore.EntityState.Unchanged).Select(e => e.Entity).ToList();
                try
                {
                    shipping_order shippingOrder = null;
                    // A filled soUdf26 takes precedence over externalOrderId as the lookup key.
                    // Find returns the first loaded order with that EXTERNAL_ORDER_ID.
                    if (!StringHelper.IsEmpty(item.soUdf26))
                    {
                        shippingOrder = shippingorderInfo.Find(x => x.EXTERNAL_ORDER_ID == item.soUdf26);

                    }
                    else
                    {
                        shippingOrder = shippingorderInfo.Find(x => x.EXTERNAL_ORDER_ID == item.externalOrderId);
                    }


                    if (shippingOrder != null)
                    {
                        // requireArriveTime becomes the requested arrival date and orderDate the
                        // requested ship date.
                        shippingOrder.REQUEST_ARRIVAL_DATE = item.requireArriveTime;
                        shippingOrder.REQUEST_SHIP_DATE = item.orderDate;
                        ext.Update<shipping_order>(shippingOrder);

                        // An unknown customer group fails only this item. The date update already
                        // staged above is taken back by the catch below.
                        var pic = piclList.FirstOrDefault(x => x.CODE == item.customerGroup);
                        if (pic == null)
                        {
                            throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(item.customerGroup + C.R("WebApiService_000417"));
                        }

                        // A missing trade-partner or UDF row is skipped, and the item can still
                        // succeed.
                        shipping_trade_partner shippingTradePartner = shippingtradepartners.Find(x => x.SHIPPING_ORDER_ID == shippingOrder.SHIPPING_ORDER_ID);
                        if (shippingTradePartner != null)
                        {
                            shippingTradePartner.CUSTOMER_GROUP = item.customerGroup;
                            ext.Update<shipping_trade_partner>(shippingTradePartner);
                        }
                        var udf = shippingudfs.Find(x => x.SHIPPING_ORDER_ID == shippingOrder.SHIPPING_ORDER_ID);
                        if (udf != null)
                        {
                            // SO_UDF13 gets a fixed status text for every order that is processed.
                            udf.SO_UDF13 = "TMS已确认";
                            ext.Update<shipping_udf>(udf);
                        }
                        if (!string.IsNullOrEmpty(wh.WHCONFIGUDF3))
                        {
                            // The group's PRICODE_D_UDF1 chooses the direction. If it contains the
                            // marker text, a line for the configured SKU is added when missing.
                            // Otherwise any such line is deleted.
                            if (pic.PRICODE_D_UDF1.Contains("带板"))
                            {
                                var details = shippingDetails.FindAll(x => x.SHIPPING_ORDER_ID == shippingOrder.SHIPPING_ORDER_ID);
                                // An order with no detail lines is reported OK at once. Its date,
                                // group and UDF changes stay staged and are committed, and no SKU
                                // line is added.
                                if (!details.Any())
                                {
                                    returns.Add(new SyncResult { DATA = item, DATA_ID = item.externalOrderId, IS_OK = "Y" });
                                    continue;
                                }
                                var activeLineId = details.Max(x => x.LINE_ID) + 1;
                                // A line that already carries the configured SKU is left as it is,
                                // so repeating the sync does not add it twice.
                                if (!details.Any(x => x.SKU_ID == wh.WHCONFIGUDF3))
                                {
                                    // unitInfo is declared outside the loop, and skulist never
                                    // changes, so every item gets the same result here.
                                    if (skulist.Any())
                                        unitInfo = skulist.FirstOrDefault(x => x.SKU_ID == wh.WHCONFIGUDF3);
                                    if (unitInfo == null)
                                    {
                                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(wh.WHCONFIGUDF3 + C.R("BaseInfoService_000085"));
                                    }
                                    // addSum adds one rounded count per detail line. That total
                                    // becomes both the original and the ordered quantity of the
                                    // added line, so counts 3 and 1 give 4.
                                    decimal addSum = 0;
                                    foreach (var line in details)
                                    {
                                        var skuinfo = _skuCrud.GetByQuery(s => s.OWNER_ID == shippingOrder.OWNER_ID && s.SKU_ID == line.SKU_ID).FirstOrDefault();
                                        // The level "4" row of the line's pack gives the unit
                                        // size. With no such row, or a size of zero, the line
                                        // counts as 1.
                                        var manpps = ext.GetByQuery<pack_detail>(s => s.PACK_ID == skuinfo.PACK_ID).Where(q => q.PACK_LEVEL == "4").FirstOrDefault();
                                        decimal manpp = 1;
                                        if (manpps != null && manpps.PACK_QTY > 0)
                                        {
                                            // The quotient is rounded up, so ORDER_QTY 25 with
                                            // PACK_QTY 10 gives 2.5, counted as 3.
                                            manpp = Math.Ceiling(CommonMethod.GetDecValue(line.ORDER_QTY / manpps.PACK_QTY));
                                        }
                                        addSum += manpp;
                                    }

                                    // The new line copies warehouse, order and owner keys from the
                                    // order and the SKU fields from unitInfo.
                                    var addline = new ShippingOrderDetailEditDTO();
                                    addline.WH_ID = wh.WH_ID;
                                    addline.LINE_ID = activeLineId;
                                    addline.SHIPPING_ORDER_ID = shippingOrder.SHIPPING_ORDER_ID;
                                    addline.EXTERNAL_ORDER_ID = shippingOrder.EXTERNAL_ORDER_ID;
                                    addline.SKU_ID = unitInfo.SKU_ID;
                                    addline.SKU_NAME = unitInfo.SKU_NAME;
                                    addline.SKU_OWNER_ID = unitInfo.OWNER_ID;
                                    addline.ALT_SKU_ID = unitInfo.SKU_NAME2;
                                    addline.OWNER_ID = shippingOrder.OWNER_ID;
                                    addline.PACK_ID = unitInfo.PACK_ID;
                                    addline.ORIGINAL_QTY = addSum;
                                    addline.ORDER_QTY = addSum;
                                    // The line is saved through the outbound service, which is
                                    // given the parent order and the same unity and uof used here.
                                    var rt = _outboundInfoService.SaveShippingOrderDetail("", new List<object> { addline }, shippingOrder, unity, uof);
                                    // A result whose first element is a list means failure, and
                                    // index 1 of that list holds the message. Rethrowing it lets
                                    // the catch drop this item's staged changes.
                                    if (rt != null && rt.Count > 0 && rt[0] is List<object>)
                                    {
                                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(System.Convert.ToString((rt[0] as List<object>)[1]));
                                    }
                                }
                            }
                            else
                            {
                                // Unlike the add branch, this branch queries the configured SKU's
                                // lines from the database instead of using the preloaded
                                // shippingDetails.
                                var skuline = ext.GetByQuery<SCM.WMS7.Model.Models.shipping_order_detail>(x => x.SHIPPING_ORDER_ID == shippingOrder.SHIPPING_ORDER_ID && x.SKU_ID == wh.WHCONFIGUDF3).ToList();
                                if (skuline.Any())
                                {
                                    // Each line is identified for deletion by the pair
                                    // SHIPPING_ORDER_ID and LINE_ID.
                                    List<object[]> listKey = new List<object[]>();
                                    skuline.ForEach(p =>
                                    {
                                        listKey.Add(new object[] { p.SHIPPING_ORDER_ID, p.LINE_ID });
                                    });
                                    // A non-empty string from the delete is an error message and
                                    // fails the item.
                                    string ret1 = _outboundInfoService.DeleteShippingOrderDetail(listKey, unity, uof);
                                    if (!string.IsNullOrEmpty(ret1))
                                    {
                                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(ret1);
                                    }
                                }
                            }

                        }

                        returns.Add(new SyncResult { DATA = item, DATA_ID = item.externalOrderId, IS_OK = "Y" });
                    }
                    else
                    {
                        // Neither key matched a loaded order, so the item is reported as not
                        // found.
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("WebApiService_000416"));
                    }
                }
                catch (System.Exception ex)
                {
                    // A failing item is recorded with IS_OK "N" and its message, and the changes it
                    // staged are dropped, so the final commit does not save them. Processing then
                    // moves on to the next item.
                    foreach (var entry in uof.DataContext.ChangeTracker.Entries().Where(e => e.State != Microsoft.EntityFrameworkCore.EntityState.Unchanged && !pending.Contains(e.Entity)).ToList())
                    {
                        // Detaching stops tracking of these entities, so the commit skips them.
                        // Entities already pending from earlier items are in the snapshot and stay
                        // untouched.
                        entry.State = Microsoft.EntityFrameworkCore.EntityState.Detached;
                    }
                    returns.Add(new SyncResult { DATA = item, DATA_ID = item.externalOrderId, IS_OK = "N", ERROR_MSG = ex.Message });
                    continue;
                }
            }
            // One commit saves every change still tracked from all items that were not rolled
            // back. Nothing is saved while the loop runs.
            uof.Commit(true);
            return returns;
        }


    }
}
