/*
 * Extends the outbound partial class with wave routines: grouping a wave action's shipping orders
 * into candidate waves, assigning waybill numbers, queuing a per-order event log, and marking EDI
 * sync flags on orders and lines. GroupOrder reads the wave action's view rows and logs the
 * template's limits. It drops orders that fail the status check, then hands the rest to
 * WaveTemplateService. AllocateWayBill and RecommendedCarton open their own child container and
 * commit it themselves. The other methods work in the caller's context and do not commit.
 * Per-order failures in the waybill methods become SyncResult rows with IS_OK "N" rather than
 * exceptions.
 */
using SCM.WMS7.DTO;
using Dapper;
using FluentFTP;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Entity.Basic;
using SCM.WMS7.DTO.Entity.Inbound;
using SCM.WMS7.DTO.Entity.Outbound;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Other.Event;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inventory;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.WebWork;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using System.Security.Cryptography;

namespace SCM.WMS7.Service.Outbound
{
    /// <summary>
    /// 出库作业函数
    /// </summary>
    public partial class OutboundFunction : BaseService
    {

        #region 波次处理
        /// <summary>
        /// 按要素分单
        /// </summary>
        /// <param name="execdatas">分单要素</param>
        /// <returns></returns>
        private Dictionary<string, List<WavePreViewDTO>> GroupOrder(IWmsWorkContext unity, wave_template wavetemplateModel, string waveactionid, List<WaveRenturn> execdatas, List<string> LogList,
            WHConfigQueryDTO wh = null)
        {
            CrudRepository<v_shipping_list> crudRepository = unity.Resolve<CrudRepository<v_shipping_list>>();
            UnitOfWork<scmwmsContext> unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // Builds a dynamic search whose only condition is that WAVE_ACTION_ID equals the given
            // wave action, so only rows already tied to that action are read.
            SearchParameters searchParamters = new SearchParameters();
            searchParamters.PageInfo.PageSize = 9999;
            searchParamters.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "WAVE_ACTION_ID",
                Method = QueryMethod.Equal,
                Value = waveactionid
            });
            // AsNoTracking keeps these view rows out of the context's change tracking, so nothing
            // done to them here is saved by a later commit.
            var selectQuery = unitOfWork.DataContext.v_shipping_list.AsNoTracking().Where(searchParamters.QueryModel, "");
            // The other GroupOrder overload receives the filtered query together with the grouping
            // elements in execdatas and returns the rows to split; the count of those rows is
            // logged next.
            List<v_shipping_list> resultdata = GroupOrder(selectQuery, execdatas);
            CommonMethod.InsertLog(LogList, C.R("Outbound_000284"), false, resultdata.Count.ToString());
            CommonMethod.InsertLog(LogList, C.R("Outbound_000285"), false);
            // Each template limit is written to the log only when its value converts to more than
            // zero; a zero limit produces no log line. The same pattern repeats for order count,
            // line count, SKU count, quantity, gross weight and volume, each minimum then maximum.
            if (CommonMethod.GetDecValue(wavetemplateModel.WAVE_MIN_ORDERCOUNT) > 0)
            {
                CommonMethod.InsertLog(LogList, C.R("Outbound_000286") + "：<b style='color:red'>{0}</b>", false, wavetemplateModel.WAVE_MIN_ORDERCOUNT.ToString());
            }
            if (CommonMethod.GetDecValue(wavetemplateModel.WAVE_MAX_ORDERCOUNT) > 0)
            {
                CommonMethod.InsertLog(LogList, C.R("Outbound_000287") + "：<b style = 'color:red'>{0}</b>", false, wavetemplateModel.WAVE_MAX_ORDERCOUNT.ToString());
            }
            if (CommonMethod.GetDecValue(wavetemplateModel.WAVE_MIN_LINECOUNT) > 0)
            {
                CommonMethod.InsertLog(LogList, C.R("Outbound_000288") + "：<b style='color:red'>{0}</b>", false, wavetemplateModel.WAVE_MIN_LINECOUNT.ToString());
            }
            if (CommonMethod.GetDecValue(wavetemplateModel.WAVE_MAX_LINECOUNT) > 0)
            {
                CommonMethod.InsertLog(LogList, C.R("Outbound_000289") + "：<b style='color:red'>{0}</b>", false, wavetemplateModel.WAVE_MAX_LINECOUNT.ToString());
            }
            if (CommonMethod.GetDecValue(wavetemplateModel.WAVE_MIN_SKUCOUNT) > 0)
            {
                CommonMethod.InsertLog(LogList, C.R("Outbound_000290") + "：<b style='color:red'>{0}</b>", false, wavetemplateModel.WAVE_MIN_SKUCOUNT.ToString());
            }
            if (CommonMethod.GetDecValue(wavetemplateModel.WAVE_MAX_SKUCOUNT) > 0)
            {
                CommonMethod.InsertLog(LogList, C.R("Outbound_000291") + "：<b style='color:red'>{0}</b>", false, wavetemplateModel.WAVE_MAX_SKUCOUNT.ToString());
            }
            if (CommonMethod.GetDecValue(wavetemplateModel.WAVE_MIN_QTY) > 0)
            {
                CommonMethod.InsertLog(LogList, C.R("Outbound_000292") + "：<b style='color:red'>{0}</b>", false, wavetemplateModel.WAVE_MIN_QTY.ToString());
            }
            if (CommonMethod.GetDecValue(wavetemplateModel.WAVE_MAX_QTY) > 0)
            {
                CommonMethod.InsertLog(LogList, C.R("Outbound_000293") + "：<b style='color:red'>{0}</b>", false, wavetemplateModel.WAVE_MAX_QTY.ToString());
            }
            if (CommonMethod.GetDecValue(wavetemplateModel.WAVE_MIN_GROSS_WGT) > 0)
            {
                CommonMethod.InsertLog(LogList, C.R("Outbound_000294") + "：<b style='color:red'>{0}</b>", false, wavetemplateModel.WAVE_MIN_GROSS_WGT.ToString());
            }
            if (CommonMethod.GetDecValue(wavetemplateModel.WAVE_MAX_GROSS_WGT) > 0)
            {
                CommonMethod.InsertLog(LogList, C.R("Outbound_000295") + "：<b style='color:red'>{0}</b>", false, wavetemplateModel.WAVE_MAX_GROSS_WGT.ToString());
            }
            if (CommonMethod.GetDecValue(wavetemplateModel.WAVE_MIN_VOLUME) > 0)
            {
                CommonMethod.InsertLog(LogList, C.R("Outbound_000296") + "：<b style='color:red'>{0}</b>", false, wavetemplateModel.WAVE_MIN_VOLUME.ToString());
            }
            if (CommonMethod.GetDecValue(wavetemplateModel.WAVE_MAX_VOLUME) > 0)
            {
                CommonMethod.InsertLog(LogList, C.R("Outbound_000297") + "：<b style='color:red'>{0}</b>", false, wavetemplateModel.WAVE_MAX_VOLUME.ToString());
            }
            #region 状态检查
            // Collects only the orders that pass the status check; these, not all of resultdata,
            // are handed to the split.
            List<v_shipping_list> closeData = new List<v_shipping_list>();
            foreach (var item in resultdata)
            {
                try
                {
                    // CheckShippingOrderStatus signals a failed check by throwing. The last
                    // argument is true only when the template's IS_ORDER_ALLOCATED is exactly "Y",
                    // so the template decides whether allocation is part of the check.
                    this.CheckShippingOrderStatus(unity, item.SHIPPING_ORDER_ID, OrderOptionStep.Wave, false, wavetemplateModel.IS_ORDER_ALLOCATED == "Y");
                    closeData.Add(item);
                }
                catch (Exception ex)
                {
                    // An order that fails is logged with its id and the exception message and left
                    // out, so one bad order does not stop the rest of the wave from being grouped.
                    CommonMethod.InsertLog(LogList, $"{item.SHIPPING_ORDER_ID},{ex.Message}");
                }
            }
            #endregion
            //波次作业 
            WaveTemplateService waveTemplateService = new WaveTemplateService(unity);
            // Init loads the template into the service and must run before either split method is
            // called.
            waveTemplateService.Init(wavetemplateModel);
            // WAVE_FUNCTION "10" selects the similar-wave split; any other value, including null
            // or empty, falls through to SplitToWave. Both receive the same checked rows, grouping
            // elements and warehouse config.
            if (!string.IsNullOrEmpty(wavetemplateModel.WAVE_FUNCTION) && wavetemplateModel.WAVE_FUNCTION == "10")
            {
                // ---- 分单方式：相似波次 ---
                return waveTemplateService.SplitSimilarToWave(closeData, execdatas, wh);
            }
            else
            {
                // ---- 分单方式：其他 ---
                return waveTemplateService.SplitToWave(closeData, execdatas, wh);
            }
        }
        #endregion
        /// <summary>
        /// 根据波次批量获取运单
        /// </summary>
        /// <returns></returns>


        public List<SyncResult> AllocateWayBill(string waveactionid, WHConfigQueryDTO wh = null)
        {
            List<SyncResult> result = new List<SyncResult>();
            // The child container supplies the work context for this call; wh is passed by ref, so
            // the helper may set it, and that value is later handed to BuildWayBillNO.
            using (var childScope = UnityTool.GetCreateChildContainer(ref wh))
            {
                IWmsWorkContext unity = childScope.WorkContext as IWmsWorkContext;

                CrudRepository<v_shipping_list> viewCrudRepository = unity.Resolve<CrudRepository<v_shipping_list>>();
                CrudRepository<shipping_order> crudRepository = unity.Resolve<CrudRepository<shipping_order>>();
                OutboundCommonMethod outboundCommon = unity.Resolve<OutboundCommonMethod>();

                UnitOfWork<scmwmsContext> unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
                // Reads the view rows of the wave action; the carrier for each order is taken from
                // these rows, while the entities to update come from shipping_order below.
                List<v_shipping_list> shippingOrderList = viewCrudRepository.GetByQuery(q => q.WAVE_ACTION_ID == waveactionid).ToList();
                if (shippingOrderList != null && shippingOrderList.Count > 0)
                {
                    List<string> shippingorderidList = shippingOrderList.Select(s => { return s.SHIPPING_ORDER_ID; }).ToList();
                    // Loads all matching shipping_order entities in one query and matches them in
                    // memory inside the loop, avoiding one read per order.
                    List<shipping_order> shippingOrders = crudRepository.GetByQuery(q => shippingorderidList.Contains(q.SHIPPING_ORDER_ID)).ToList();

                    foreach (var item in shippingOrderList)
                    {
                        try
                        {

                            //直接匹配单号
                            shipping_order entity = shippingOrders.FirstOrDefault(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID);

                            // An order with no matching shipping_order entity is skipped without
                            // adding a result row, so the result list can hold fewer entries than
                            // the wave has orders.
                            if (entity != null)
                            {
                                // Orders that already have a waybill number are skipped and also
                                // produce no result row; only new assignments and failures are
                                // reported.
                                if (!string.IsNullOrEmpty(entity.WAYBILL_NO))
                                {
                                    continue;
                                }

                                // Asks for one number of type "20" from the order's carrier and
                                // keeps only the first returned value; a null first value is
                                // treated as a failure below.
                                var syncResult = outboundCommon.BuildWayBillNO(item.CARRIER_ID, 1, "20", entity, wh, unity).FirstOrDefault();

                                if (syncResult != null)
                                {
                                    entity.WAYBILL_NO = syncResult;
                                    // AutoFillModelData runs on the entity before Update so the
                                    // repository receives it together with the new WAYBILL_NO.
                                    AutoFillModelData(entity);
                                    crudRepository.Update(entity);
                                    result.Add(new SyncResult()
                                    {
                                        DATA_ID = item.SHIPPING_ORDER_ID,
                                        IS_OK = "Y",
                                        ERROR_MSG = C.R("Outbound_000298")
                                    });
                                }
                                else
                                {

                                    result.Add(new SyncResult()
                                    {
                                        DATA_ID = item.SHIPPING_ORDER_ID,
                                        IS_OK = "N",
                                        ERROR_MSG = C.R("Outbound_000299")
                                    });
                                }

                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception while handling one order becomes an "N" row with the
                            // exception message, and the loop moves on to the next order.
                            result.Add(new SyncResult()
                            {
                                DATA_ID = item.SHIPPING_ORDER_ID,
                                IS_OK = "N",
                                ERROR_MSG = ex.Message
                            });
                        }
                    }
                    // A single commit after the loop saves every waybill assigned in this call
                    // together; the "Y" rows are already built by then, so a failing commit throws
                    // out of the method instead of returning them.
                    unitOfWork.Commit();
                }
                else
                {
                    // An empty wave action yields a single failure row with an empty DATA_ID
                    // instead of an empty list.
                    result.Add(new SyncResult()
                    {
                        DATA_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = C.R("Outbound_000300")
                    });
                }
            }
            return result;
        }


        /// <summary>
        /// 根据波次批量获取运单
        /// </summary>
        /// <returns></returns>
        public List<SyncResult> WaveAllocateWayBill(IWmsWorkContext unity, List<wave_detail> wavedetailList)
        {
            // Unlike AllocateWayBill, this variant reports only failures: a successful assignment
            // updates the entity but adds no SyncResult row.
            List<SyncResult> result = new List<SyncResult>();
            CrudRepository<shipping_order> crudRepository = unity.Resolve<CrudRepository<shipping_order>>();
            CrudRepository<shipping_trade_partner> shipping_trade_partnerCrudRepository = unity.Resolve<CrudRepository<shipping_trade_partner>>();
            OutboundCommonMethod outboundCommon = unity.Resolve<OutboundCommonMethod>();

            if (wavedetailList != null && wavedetailList.Count > 0)
            {
                // Order ids come from the wave details; because Contains is used in the queries,
                // an order listed in several details is still loaded and processed only once.
                List<string> shippingorderidList = wavedetailList.Select(s => { return s.SHIPPING_ORDER_ID; }).ToList();
                List<shipping_order> shippingOrders = crudRepository.GetByQuery(q => shippingorderidList.Contains(q.SHIPPING_ORDER_ID)).ToList();
                List<shipping_trade_partner> shippingTradePartners = shipping_trade_partnerCrudRepository.GetByQuery(q => shippingorderidList.Contains(q.SHIPPING_ORDER_ID)).ToList();

                // The loop runs over the loaded shipping orders, so a detail whose order id
                // matches no shipping_order produces no result row.
                foreach (var item in shippingOrders)
                {
                    try
                    {
                        // The carrier comes from the order's first trade partner record, not from
                        // a view row; an order with no partner, or a partner with an empty
                        // CARRIER_ID, is reported with the message at 291.
                        var shippingTradePartner = shippingTradePartners.FirstOrDefault(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID);
                        if (shippingTradePartner != null && !string.IsNullOrEmpty(shippingTradePartner.CARRIER_ID))
                        {
                            //直接匹配单号
                            var entity = shippingOrders.FirstOrDefault(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID);
                            if (entity == null) continue;

                            if (!string.IsNullOrEmpty(entity.WAYBILL_NO))
                            {
                                continue;
                            }
                            // Same request as in AllocateWayBill: one number of type "20", with a
                            // null warehouse config, using the first returned value.
                            var syncResult = outboundCommon.BuildWayBillNO(shippingTradePartner.CARRIER_ID, 1, "20", entity, null, unity).FirstOrDefault();
                            if (syncResult != null)
                            {
                                entity.WAYBILL_NO = syncResult;
                                AutoFillModelData(entity);
                                // The update is only handed to the repository; saving it is left
                                // to the caller's unit of work.
                                crudRepository.Update(entity);
                            }
                            else
                            {
                                result.Add(new SyncResult()
                                {
                                    DATA_ID = item.SHIPPING_ORDER_ID,
                                    IS_OK = "N",
                                    ERROR_MSG = C.R("Outbound_000299")
                                });
                            }

                        }
                        else
                        {
                            result.Add(new SyncResult()
                            {
                                DATA_ID = item.SHIPPING_ORDER_ID,
                                IS_OK = "N",
                                ERROR_MSG = C.R("Outbound_000301")
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception for one order is recorded with its message, and processing
                        // continues with the remaining orders.
                        result.Add(new SyncResult()
                        {
                            DATA_ID = item.SHIPPING_ORDER_ID,
                            IS_OK = "N",
                            ERROR_MSG = ex.Message
                        });
                    }
                }
            }
            else
            {
                // An empty or null detail list gives one failure row with an empty DATA_ID.
                result.Add(new SyncResult()
                {
                    DATA_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("Outbound_000300")
                });
            }
            return result;
        }


        /// <summary>
        /// 根据波次批量获计异常报警
        /// </summary>
        /// <returns></returns>
        public void RecommendedCarton(string waveactionid, WHConfigQueryDTO wh = null)
        {

            using (var childScope = UnityTool.GetCreateChildContainer(ref wh))
            {

                IWmsWorkContext unity = childScope.WorkContext as IWmsWorkContext;

                CrudRepository<shipping_order> shippingCrudRepository = unity.Resolve<CrudRepository<shipping_order>>();
                CrudRepository<shipping_trade_partner> tradeCrudRepository = unity.Resolve<CrudRepository<shipping_trade_partner>>();
                // User and session id are read once before the loop and passed into every queued
                // event log call.
                DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
                string userssid = UserContext.GetUserSessionID();
                UnitOfWork<scmwmsContext> unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
                // Reads the wave action's orders directly from shipping_order, one trade partner
                // lookup per order follows inside the loop.
                List<shipping_order> shippingOrderList = shippingCrudRepository.GetByQuery(q => q.WAVE_ACTION_ID == waveactionid).ToList();
                if (shippingOrderList != null && shippingOrderList.Count > 0)
                {

                    foreach (var item in shippingOrderList)
                    {

                        shipping_trade_partner shippingTradePartner = tradeCrudRepository.GetByQuery(s => s.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID).FirstOrDefault();
                        // "N/A" stands in when the order has no trade partner; a partner whose
                        // CARRIER_ID is null leaves carrierId null.
                        string carrierId = "N/A";
                        if (shippingTradePartner != null) {carrierId = shippingTradePartner.CARRIER_ID;}
                        // The owner's "SYS-10019" setting value is logged when present and
                        // non-empty, otherwise "N/A".
                        owner_work_setting ownerWorkSetting = CacheMethod.GetSetting("SYS-10019", item.OWNER_ID, unity);
                        string funName = "N/A";

                        if (ownerWorkSetting != null && !string.IsNullOrEmpty(ownerWorkSetting.VALUE)) {funName = ownerWorkSetting.VALUE;}

                        //抛异常提示
                        ScopedTask.Run(delegate (IWmsWorkContext taskUnity)
                        {
                            // Each order queues one event log through ScopedTask.Run, whose
                            // payload is a JSON array of warehouse id, order id, carrier and
                            // setting value, in that order.
                            MessageTool.SaveEventLog(BoundedContext.CodeTableMap.WMS.ToString(),
                                C.R("Outbound_000302"),
                                Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(new string[] { item.WH_ID, item.SHIPPING_ORDER_ID, carrierId, funName }),
                                user, userssid);
                        });
                    }
                }
                // Commit runs whether or not the wave action had any orders.
                unitOfWork.Commit();
            }
        }

        /// <summary>
        /// 修改订单明细Edi状态
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="shippingorderid">订单号</param>
        /// <param name="lineids">明细id</param>
        /// <param name="isMain">是否是主表</param>
        /// <param name="isUpdateMain">是否修改主表</param>
        /// <returns></returns>
        public string UpdateSyncStatus(IWmsWorkContext unity, string shippingorderid, string lineids, bool isMain = true, bool isUpdateMain = false)
        {
            // Returns an empty string on success and the exception text on failure; the repository
            // updates are not committed here.
            string resultMsg = string.Empty;

            CrudRepository<shipping_order> orderCrud = unity.Resolve<CrudRepository<shipping_order>>();
            CrudRepository<shipping_order_detail> orderDetailCrud = unity.Resolve<CrudRepository<shipping_order_detail>>();

            try
            {
                // With isMain only the order header gets IS_EDI_SYNC "Y"; lineids and isUpdateMain
                // are ignored.
                if (isMain)
                {
                    var shippingOrderModel = orderCrud.GetByID(shippingorderid);
                    if (shippingOrderModel != null)
                    {
                        shippingOrderModel.IS_EDI_SYNC = "Y";
                        orderCrud.Update(shippingOrderModel);
                    }
                }
                else
                {
                    // lineids is a comma-separated list of decimal line ids, and empty entries are
                    // dropped. Text that is not a number makes decimal.Parse throw, and a null
                    // lineids throws; the catch below turns either into the returned message.
                    var lineArr = lineids.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => decimal.Parse(s)).ToList();
                    var shippingOrderDetailList = orderDetailCrud.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingorderid).ToList();
                    foreach (var item in lineArr)
                    {
                        // Line ids that match no detail of the order are ignored silently.
                        var shippingOrderDetailModel = shippingOrderDetailList.FirstOrDefault(f => f.LINE_ID == item);
                        if (shippingOrderDetailModel != null)
                        {
                            shippingOrderDetailModel.IS_EDI_SYNC_FLG = "Y";
                            orderDetailCrud.Update(shippingOrderDetailModel);
                        }
                    }
                    // The flags are read from the same in-memory list just changed, so lines
                    // marked in this call already count as "Y". The query is deferred and runs
                    // when counted.
                    var syncFlags = shippingOrderDetailList.Select(s => s.IS_EDI_SYNC_FLG).Distinct();

                    if (isUpdateMain)
                    {
                        // The header is marked only when every line has the same flag and it is
                        // "Y". For example, flags Y and null give two distinct values, so the
                        // header is not marked. A single null value makes Equals throw, and the
                        // catch reports it.
                        if (syncFlags.Count() == 1 && syncFlags.FirstOrDefault().Equals("Y"))
                        {
                            var shippingOrderModel = orderCrud.GetByID(shippingorderid);
                            if (shippingOrderModel != null)
                            {
                                shippingOrderModel.IS_EDI_SYNC = "Y";
                                orderCrud.Update(shippingOrderModel);
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                resultMsg += ex.Message;
            }
            return resultMsg;
        }

        /// <summary>
        /// The status form of UpdateSyncStatus: the order (isMain: IS_EDI_SYNC) or its lines of lineids (IS_EDI_SYNC_FLG) get
        /// the sync status given, and with isUpdateMain the order too once all its lines carry it. Errors come back as the
        /// returned text; the caller commits.
        /// </summary>
        public string UpdateSyncOrderStatus(IWmsWorkContext unity, string shippingorderid, string lineids, string status, bool isMain = true, bool isUpdateMain = false)
        {
            try
            {
                var orderCrud = unity.Resolve<CrudRepository<shipping_order>>();
                if (!isMain)
                {
                    var detailCrud = unity.Resolve<CrudRepository<shipping_order_detail>>();
                    // A null lineids is treated as empty here, so no line is changed; a
                    // non-numeric entry still throws and is returned as the message.
                    var lineIds = (lineids ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries).Select(decimal.Parse).ToList();
                    var details = detailCrud.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingorderid).ToList();
                    // Only lines of this order whose LINE_ID is in the list are set; unlisted
                    // lines keep their current flag.
                    foreach (var detail in details.Where(d => lineIds.Contains(d.LINE_ID)))
                    {
                        detail.IS_EDI_SYNC_FLG = status;
                        detailCrud.Update(detail);
                    }
                    if (!isUpdateMain || details.Count == 0 || details.Any(d => d.IS_EDI_SYNC_FLG != status))
                    {
                        return string.Empty;
                    }
                }
                // Reached directly when isMain is true, or after the line branch when every line
                // now carries status; an unknown order id returns an empty string without error.
                var order = orderCrud.GetByID(shippingorderid);
                if (order != null)
                {
                    order.IS_EDI_SYNC = status;
                    orderCrud.Update(order);
                }
                return string.Empty;
            }
            catch (Exception ex)
            {
                // The exception message is returned instead of thrown, and any updates already
                // handed to the repositories before the failure are left for the caller's unit of
                // work.
                return ex.Message;
            }
        }
    }
}
