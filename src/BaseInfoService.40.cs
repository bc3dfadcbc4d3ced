/*
 * Runs the pre-allocation check on new shipping orders and copies TMS transport changes onto
 * shipping orders, as part of the base info service. The check links each configured check step to
 * the orders whose process uses it and builds "orderId-step" keys. It acts only on orders that
 * still have an unfinished process row for one of those keys. For those orders it first sets a
 * shelf-life warning on every detail line from the available inventory and commits. It then marks
 * the matching process rows complete, refreshes each order's operation flow and commits again. The
 * transport update sets the shipment id and transport mode on each order found by external id, and
 * reports the ids it could not find.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Exceptions;
using System;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Request;
using System.Data;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using System.Linq.Expressions;
using System.Linq;
using System.Collections.Generic;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Commercial;
using SCM.FactoryDapper;
using Dapper;
using Quantum.FrameWorkCore.Infrastructure;
using Quantum.FrameWorkCore.UserSession;
using SCM.RoleManage.Service.IService;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// BaseInfoService
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 分配前检查 - wave/window + tool
        /// </summary>
        public SyncResult AllocateInvCheck(string functionName, string shippingorderids, WHConfigQueryDTO wh)
        {
            var context = UnityTool.GetUnityContainer(ref wh);
            var service = context.Resolve<CrudRepositoryBase>();
            var wrap = context.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            try
            {
                var modules = service.GetByQuery<owner_op_setting_udf>(q => q.CHECK_FUNCTION == functionName); //获取分配前检查项目
                var processguids = modules.Select(s => s.OOPS_GUID).ToList();
                // Maps each check setting GUID to its step code, parsed as a decimal and rounded
                // to an int, so "30.0" becomes 30. ToDictionary throws on a repeated GUID and
                // decimal.Parse throws on a non-numeric code; both end in the catch with IS_OK
                // "N".
                var configmodules = modules.ToDictionary(k => k.OOPS_GUID, v => Convert.ToInt32(decimal.Parse(v.EXECUTE_STEP_CODE)));
                var _processlist = service.GetByQuery<shipping_process>(q => processguids.Contains(q.OOPS_GUID));
                var processlistorderids = _processlist.Select(s => s.ORDER_ID).ToList();
                // Only orders still in New status are checked; when none remain, the method
                // returns "N" with the C.R text and changes nothing.
                var oslist = service.GetByQuery<shipping_order>(q => processlistorderids.Contains(q.SHIPPING_ORDER_ID) && q.ORDER_STATUS_SC == OrderStatus.New);
                if (oslist.Count == 0) { return new SyncResult
                    {
                        IS_OK = "N", ERROR_MSG = C.R("CustomizationWebApiService_000001")
                    };
                }
                processlistorderids = oslist.Select(s => s.SHIPPING_ORDER_ID).ToList();
                // Keeps one entry per order, so an order with two process rows throws on the
                // duplicate key and is reported through the catch.
                var processkeys = _processlist.Where(w => processlistorderids.Contains(w.ORDER_ID)).ToDictionary(k => k.ORDER_ID, v => v.OOPS_GUID);  //key 出库单ID value 操作步骤主表GUID
                var proceskeys = new List<string>();

                // Turns each order into an "orderId-step" key, e.g. order SO1 whose GUID maps to
                // step 30 gives "SO1-30"; the Contains check keeps a single copy.
                foreach (var k in processkeys)
                {
                    if (configmodules.ContainsKey(k.Value))
                    {
                        var _key = k.Key + "-" + configmodules[k.Value].ToString();
                        if (!proceskeys.Contains(_key))
                        {
                            proceskeys.Add(_key);
                        }
                    }
                }

                // The comma list narrows the orders, and empty entries are dropped. Ids that are
                // not among the new orders are ignored. Keys stay built for all orders, but only
                // the narrowed orders' process rows are loaded, so the extra keys never match.
                if (!string.IsNullOrEmpty(shippingorderids))
                {
                    var ids = shippingorderids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    processlistorderids = processlistorderids.Where(w => ids.Contains(w)).ToList();
                }

                var processlist = service.GetByQuery<shipping_process_list>(q => processlistorderids.Contains(q.ORDER_ID));  //整个WAVE过程记录              

                // Pending rows are those whose order and step equal a key and that are not
                // Complete; with none pending the method returns "Y" without writing anything.
                var filterlist = processlist.Where(w => proceskeys.Contains(w.ORDER_ID + "-" + w.EXECUTE_OPSTEP_SC.ToString()) && w.PROCESS_STATUS != ProcessStatus.Complete).ToList();  //用ORDER ID 和 执行步骤和之前的Key 对比                

                if (filterlist.Count > 0)
                {
                    var execids = filterlist.Select(s => s.ORDER_ID).Distinct().ToList();

                    #region 设置预警

                    var orderdetails = service.GetByQuery<v_shipping_detail_list>(d => execids.Contains(d.SHIPPING_ORDER_ID), true, true); //获取订单明细
                    if (orderdetails.Count > 0)
                    {
                        var skuids = orderdetails.Select(s => s.SKU_ID).Distinct().ToList();
                        var ownerids = orderdetails.Select(s => s.SKU_OWNER_ID).ToList();

                        // Rules for all owner and SKU pairs are loaded in one query and matched
                        // per detail line at the lookup below.
                        var skurule = service.GetByQuery<sku_rule>(q => ownerids.Contains(q.OWNER_ID) && skuids.Contains(q.SKU_ID));

                        // These fields are cleared from the detail before it is turned into
                        // inventory search conditions, so its other values decide which stock is
                        // searched.
                        var colums = new List<string> { "WH_ID"
                            , "SHIPPING_ORDER_ID"
                            , "LINE_ID"
                            , "SKU_NAME"
                            , "PACK_ID"
                            , "UOM_ID"
                            , "UOM_NAME"
                            , "ORDER_STATUS_SC"
                            , "GROSS_WGT"
                            , "NET_WGT"
                            , "VOLUME",
                            "CREATED_BY",
                            "CREATED_DATE",
                            "UPDATED_DATE",
                            "UPDATED_BY"
                        };

                        // One timestamp, so every line and lot is measured against the same
                        // moment.
                        var date = DateTime.Now;
                        foreach (var item in orderdetails)
                        {
                            // Saved before ClearProperties wipes SHIPPING_ORDER_ID and LINE_ID
                            // from item; the batch update below needs them as its keys.
                            var detailOrderId = item.SHIPPING_ORDER_ID;
                            var detailLineId = item.LINE_ID;
                            #region 临期

                            //订单临期天数设置判断                            
                            var rule = skurule.FirstOrDefault(f => f.OWNER_ID == item.SKU_OWNER_ID && f.SKU_ID == item.SKU_ID);
                            if (null != rule && !string.IsNullOrEmpty(rule.IS_SHELF_LIFE) && rule.IS_SHELF_LIFE.Equals("Y"))
                            {
                                var warningdays = rule.SHELF_LIFE_OT_DAYS;
                                SearchParameters search = new SearchParameters();
                                // At most 9999 lots with positive available quantity are read per
                                // line.
                                search.PageInfo.PageSize = 9999;
                                item.ClearProperties(colums.ToArray());
                                CommonMethod.GetSqlWhereByModel<v_shipping_detail_list, vinventory>(search, item, "", false, false, false, true, null, false);
                                search.QueryModel.Items.Add(new ConditionItem("AVAILABLE_QTY", QueryMethod.GreaterThan, 0));

                                IQueryable<vinventory> onprimary = service.GetByPage<vinventory>(search);
                                if (onprimary != null && onprimary.ToList().Count > 0)
                                {
                                    foreach (var invitem in onprimary)
                                    {
                                        if (invitem.EXPIRE_DATE != null)
                                        {
                                            if (invitem.EXPIRE_DATE != null)
                                            {
                                                // Days to expiry, rounded to the nearest whole day:
                                                // expiry 10.6 days away gives 11, which is below a
                                                // warningdays of 15, so the line gets DELAY and the
                                                // scan stops. Expiry 20 days away gives RESERVATION
                                                // and the next lot is checked. Any lot under the
                                                // limit wins; otherwise the last dated lot leaves
                                                // RESERVATION.
                                                var t_day1 = (long)Convert.ToInt32((invitem.EXPIRE_DATE ?? Convert.ToDateTime(DateTime.MinValue)).Subtract(date).TotalDays);

                                                if (t_day1 < warningdays)
                                                {
                                                    item.WARNING_STATUS = (int)ALLOCATE_WARING_STATUS.DELAY; //过期
                                                    break;

                                                }
                                                else { item.WARNING_STATUS = (int)ALLOCATE_WARING_STATUS.RESERVATION; } //预警
                                            }
                                            // A lot with an expiry date never falls through to the
                                            // produce-date path.
                                            continue;
                                        }

                                        // Lots with neither date leave the status untouched.
                                        // Without a shelf-life rule or a dated lot, the line keeps
                                        // the status read from the view, and that value is written
                                        // back.
                                        if (null != invitem.PRODUCE_DATE)
                                        {
                                            // Without an expiry date, expiry is the produce date
                                            // plus SHELF_LIFE_DAYS (0 when unset): produced 100
                                            // days ago with 120 days of shelf life gives 20 days
                                            // left.
                                            var t_day2 = (long)Convert.ToInt32(
                                                (((invitem.PRODUCE_DATE ?? Convert.ToDateTime(DateTime.MinValue)).AddDays(Convert.ToDouble(rule.SHELF_LIFE_DAYS ?? 0))).Subtract(date)).TotalDays);
                                            if (t_day2 < warningdays)
                                            {
                                                item.WARNING_STATUS = (int)ALLOCATE_WARING_STATUS.DELAY; //过期
                                                break;
                                            }
                                            else
                                            {
                                                item.WARNING_STATUS = (int)ALLOCATE_WARING_STATUS.RESERVATION; //预警
                                            }
                                        }
                                    }
                                }
                            }
                            #endregion

                            // Every detail line is written, keyed by order and line id, with its
                            // warning status and update audit fields.
                            wrap.BatchUpdate<shipping_order_detail>(new QueryModel
                            {
                                Items = new List<ConditionItem>
                                    {
                                        new ConditionItem{ Field= "SHIPPING_ORDER_ID", Method= QueryMethod.Equal, Value=detailOrderId },
                                        new ConditionItem{ Field= "LINE_ID", Method= QueryMethod.Equal, Value=detailLineId },
                                    }
                            }, n => new shipping_order_detail
                            {
                                WARNING_STATUS = item.WARNING_STATUS,  //过期预警
                                UPDATED_DATE = DateTime.Now,
                                UPDATED_BY = UserContext.GetLoginUser().UserID

                            });
                        }
                        // Warnings are committed before any process row is touched, so a failure
                        // after this point returns "N" while these updates stay saved.
                        wrap.Commit();
                    }
                    // Unlike filterlist, this also takes matching rows that are already Complete,
                    // so they are stamped again with a fresh end date.
                    var orderlist = processlist.Where(w => proceskeys.Contains(w.ORDER_ID + "-" + w.EXECUTE_OPSTEP_SC.ToString())).ToList();

                    // Rows in orderlist are the same objects as in processlist, so the operation
                    // flow computed below already sees them as Complete.
                    foreach (var order in _processlist.Where(w => execids.Contains(w.ORDER_ID)).ToList())
                    {
                        var items = orderlist.Where(w => order.ORDER_ID == w.ORDER_ID).ToList();
                        if (items.Count > 0)
                        {
                            foreach (var item in items)
                            {
                                item.PROCESS_STATUS = ProcessStatus.Complete;
                                // A begin date that is already set is kept; only a missing one is
                                // filled with the current time.
                                item.EXECUTE_B_DATE = item.EXECUTE_B_DATE ?? DateTime.Now;
                                item.EXECUTE_E_DATE = DateTime.Now;
                                AutoFillModelData(item);
                                service.Update(item);
                            }
                        }
                        order.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(order.ORDER_ID, order.ORDER_OPERATION_FLOW, processlist.Where(w => w.ORDER_ID == order.ORDER_ID).ToList(), "OT");

                        AutoFillModelData(order);
                        service.Update(order);
                    }
                    wrap.Commit();
                }
                #endregion
            }
            catch (Exception ex)
            {
                return new SyncResult
                {
                    IS_OK = "N",
                    ERROR_MSG = Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(ex)
                };
            }
            return new SyncResult
            {
                IS_OK = "Y"
            };
        }

        /// <summary>
        /// 对外接口已经存在，更改TMS系统的运输方式时，调用WMS接口同步修改运输方式
        /// </summary>

        public bool UpdateShippingTransportModeByOmsOrderId(List<string> omsShippingIds, string tmsShipmentId, string transportModeId, WHConfigQueryDTO wh, out string error)
        {
            // Passing null for the GID leaves an existing TRANSPORT_MODE_GID as it is.
            return UpdateShippingTransportModeByOmsOrderIdNew(omsShippingIds, tmsShipmentId, transportModeId, null, wh, out error);
        }

        /// <summary>
        /// Records the TMS change on the orders whose external (OMS) order id is given: the shipment id
        /// on the order, the transport mode on its shipping transport row (added when it has none);
        /// commits. error lists the OMS ids no order carries; false when there are such ids.
        /// </summary>
        private bool UpdateShippingTransportModeByOmsOrderIdNew(List<string> omsShippingIds, string tmsShipmentId, string transportModeId, string transportModeGid, WHConfigQueryDTO wh, out string error)
        {
            var unity = UnityTool.GetUnityContainer(ref wh);
            var crud = unity.Resolve<CrudRepositoryBase>();
            // Orders are matched on EXTERNAL_ORDER_ID, and their transport rows are loaded in one
            // query.
            var orders = crud.GetByQuery<shipping_order>(s => omsShippingIds.Contains(s.EXTERNAL_ORDER_ID));
            var orderIds = orders.Select(s => s.SHIPPING_ORDER_ID).ToList();
            var transports = crud.GetByQuery<shipping_transport>(t => orderIds.Contains(t.SHIPPING_ORDER_ID));
            foreach (var order in orders)
            {
                order.TMS_SHIPMENT_ID = tmsShipmentId;
                AutoFillModelData(order);
                crud.Update(order);
                // Only the first transport row of an order is used. An order without one gets a
                // new row that holds just the order id before the mode is set on it.
                var transport = transports.FirstOrDefault(t => t.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID);
                if (transport == null)
                {
                    transport = new shipping_transport { SHIPPING_ORDER_ID = order.SHIPPING_ORDER_ID };
                    crud.Insert(transport);
                }
                transport.TRANSPORT_MODE_ID = transportModeId;
                transport.TRANSPORT_MODE_GID = transportModeGid ?? transport.TRANSPORT_MODE_GID;
                AutoFillModelData(transport);
            }
            // Committed after the loop, so the orders that were found are saved even when some ids
            // have no order.
            unity.Resolve<UnitOfWork<scmwmsContext>>().Commit(true);
            // Except also drops duplicates: ids [A, B, B] with only A found give missing [B], an
            // error of the C.R text, ":" and "B", and a false result; an empty id list returns
            // true with an empty error.
            var missing = omsShippingIds.Except(orders.Select(s => s.EXTERNAL_ORDER_ID)).ToList();
            error = missing.Count > 0 ? C.R("EXTERNAL_ORDER_ID") + ":" + string.Join(",", missing) : string.Empty;
            return missing.Count == 0;
        }
    }
}
