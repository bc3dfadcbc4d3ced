/*
 * Reverses shipments and posts in-transit offsets for outbound orders, returning SyncResult
 * entries instead of throwing. SaveSerialCancelShipping loads order lines and BOM data in one
 * child container. It then reverses each shipping history row inside a single database transaction
 * in a second container, updates component quantities where needed and cancels serial shipment per
 * order line. CreateShippingIntransit handles each order ID in its own transaction over a shared
 * unit of work. It loads shipped rows not yet marked in transit, saves the offset and records an
 * operation.
 */
using Microsoft.EntityFrameworkCore.Storage;
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.Local;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Mobile;
using SCM.Contract.Mobile.DTO;
using SCM.Contract.WebApi.DTO;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Export;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.WebserviceApi;
using SCM.WMS7.DTO.WMS7.Inbound;
using SCM.WMS7.DTO.WMS7.Outbound;
using SCM.WMS7.Model.KeyGeneration;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.QueryModel.BasicproductQuery.Basic_wh_area;
using SCM.WMS7.Service.Business;
using SCM.WMS7.Service.Business.API;
using SCM.WMS7.Service.Business.API.Service;
using SCM.WMS7.Service.Business.Basic;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.Common.Serial;
using SCM.WMS7.Service.Common.Serial.Command;
using SCM.WMS7.Service.Common.Serial.DTO;
using SCM.WMS7.Service.Export;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Outbound.Command;
using SCM.WMS7.Service.SoManage.SalesDataHandle;
using SCM.WMS7.Service.Tools;
using SCM_WMS7.Service.Inbound;
using SCM_WMS7.Service.Receipt;
using Service_Server.Common;
using Service_Server.Common.HttpApi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 发运管理接口
    /// </summary>
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {


        #region 收货管理

        /// <summary>
        /// 反库+串号校验
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="loginUser"></param>
        /// <param name="userssid"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public List<SyncResult> SaveSerialCancelShipping(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            List<SyncResult> result = new List<SyncResult>();
            Common.CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            ////单据列表
            var detaillist = obj as List<shipping_detail_history>;
            List<bom> bomList = new List<bom>();
            List<bom_detail> bomdetailList = new List<bom_detail>();
            List<shipping_order_detail> orderdetailList = new List<shipping_order_detail>();
            // wh is passed by ref, so this call may replace it, and the catch block later reads
            // wh.WH_GID from whatever it then holds. The lists loaded here are materialized, so
            // they stay usable after the container is disposed.
            using (var ioc = UnityTool.GetCreateChildContainer(ref wh))
            {
                var sr = ioc.Resolve<CrudRepositoryBase>();
                List<string> ids = detaillist.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                var lineIds = detaillist.Select(s => s.ORDER_LINE_ID).Distinct().ToList();
                // The two Contains filters form a cross product. Requesting A/1 and B/2 also loads
                // A/2 and B/1 if they exist, which does no harm because every lookup below matches
                // both keys.
                orderdetailList = sr.GetByQueryAsync<shipping_order_detail>(q => ids.Contains(q.SHIPPING_ORDER_ID) && lineIds.Contains(q.LINE_ID)).Result;
                // Only lines with a non-blank BOM_SKU count, and an empty bomIds list gives empty
                // BOM lists, so the component update is skipped.
                List<string> bomIds = orderdetailList.Where(w => !string.IsNullOrWhiteSpace(w.BOM_SKU)).Select(s => s.BOM_SKU).Distinct().ToList();
                bomList = sr.GetByQueryAsync<bom>(q => bomIds.Contains(q.BOM_ID)).Result;
                bomdetailList = sr.GetByQueryAsync<bom_detail>(q => bomIds.Contains(q.BOM_ID)).Result;
            }
            using (var ioc = UnityTool.GetCreateChildContainer(ref wh))
            {
                var sr = ioc.WorkContext as IWmsWorkContext;
                var uw = sr.Resolve<UnitOfWork<scmwmsContext>>();
                var outBoundFunction = sr.Resolve<OutboundFunction>();
                var seriaService = sr.Resolve<ShippingSerialService>();
                var shippingsr = sr.Resolve<CrudRepositoryBase>();
                // Serial handling here runs without the shipping-history check.
                seriaService.SetOptions(new SerialOptions()
                {
                    IsCheckShippingHistory = false
                });
                // Grouping by order and line lets each line's serials be cancelled once, after all
                // its history rows are reversed.
                var detailgroup = detaillist.GroupBy(g => new { g.SHIPPING_ORDER_ID, g.ORDER_LINE_ID });
                List<string> orderIds = detailgroup.Select(s => s.Key.SHIPPING_ORDER_ID).Distinct().ToList();

                // These rows come from the unit of work's tracked context and cover every line of
                // the affected orders. sod below can be null if a line is not found.
                List<shipping_order_detail> RawSodList = uw.DataContext.shipping_order_detail.Where(w => orderIds.Contains(w.SHIPPING_ORDER_ID)).ToList();

                using (IDbContextTransaction transaction = uw.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        foreach (var detailitem in detailgroup)
                        {
                            shipping_order_detail sod = RawSodList.FirstOrDefault(f => f.SHIPPING_ORDER_ID == detailitem.Key.SHIPPING_ORDER_ID && f.LINE_ID == detailitem.Key.ORDER_LINE_ID);

                            foreach (var item in detailitem.ToList())
                            {
                                SyncResult res = outBoundFunction.ExecuteCancelShippingInfo(sr, uw, item, loginUser.UserID);

                                // First throws when no detail matches, which rolls back the whole
                                // batch rather than skipping one row.
                                shipping_order_detail detialData = orderdetailList.First(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && f.LINE_ID == item.ORDER_LINE_ID);

                                #region 子件的发运数量更新
                                // The component quantities are only updated when this row's SKU is
                                // the main component ("Y") of the line's BOM. The row is passed
                                // alone, with false as the direction flag.
                                if (bomdetailList.Any(a => a.BOM_ID == detialData.BOM_SKU && a.IS_MAIN_CONPONENT == "Y" && a.COMPONENT_SKU_ID == item.SKU_ID))
                                {
                                    UpdateShippingBomInfo(detialData, bomList, bomdetailList, false, new List<shipping_detail_history>() { item }, shippingsr);
                                }
                                #endregion

                                result.Add(res);
                            }
                            // This runs after every history row of the group, with the tracked
                            // detail row from RawSodList.
                            seriaService.SaveCancelSerialShipped(sod);
                        }
                        // The unit of work is committed inside the open transaction, so its saved
                        // changes become permanent only when transaction.Commit succeeds.
                        uw.Commit(true);
                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // A failure during rollback is only logged, and the failure results
                            // below are still added.
                            transaction.Rollback();
                            uw.Reset();
                        }
                        catch (Exception exx)
                        {
                            exx.Message.LogDebug();
                        }
                        // Every input row gets an "N" entry, including rows whose result was
                        // already added. With three rows failing on the third, the list holds two
                        // earlier results plus three failures.
                        foreach (var item in detaillist)
                        {
                            result.Add(new SyncResult()
                            {
                                WH_ID = wh.WH_GID,
                                DATA_ID = item.PICK_ID,
                                DATA_LINE_ID = item.ORDER_LINE_ID.ToString(),
                                IS_OK = "N",
                                ERROR_MSG = string.Format("{0},{1},错误信息:{2}", item.SHIPPING_ORDER_ID, item.ORDER_LINE_ID.ToString(), ex.Message).R()
                            });
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 根据单号生成在途冲销记录,在途数量减去当前数量
        /// </summary>
        /// <param name="shippingorderids"></param>
        /// <param name="shippinghistoryids"></param>
        /// <returns></returns>
        public List<SyncResult> CreateShippingIntransit(string shippingorderids, string shippinghistoryids)
        {
            List<SyncResult> results = new List<SyncResult>();
            // RemoveEmptyEntries turns "A,,B" into A and B. An empty string gives no iterations
            // and an empty result list.
            List<string> ids = shippingorderids.Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries).ToList();
            // One container and one unit of work serve all orders, but each order has its own
            // transaction. Orders committed before a later failure therefore stay committed.
            var sourceSrc = UnityTool.GetUnityContainer();
            var outBoundFunction = sourceSrc.Resolve<OutboundFunction>();
            var shippingOrderSr = sourceSrc.Resolve<CrudRepository<shipping_order>>();
            var shippingOrderDetailSr = sourceSrc.Resolve<CrudRepository<shipping_detail_history>>();
            var uw = sourceSrc.Resolve<UnitOfWork<scmwmsContext>>();
            var commonMethod = sourceSrc.Resolve<OutboundCommonMethod>();
            foreach (var orderid in ids)
            {
                using (IDbContextTransaction transaction = uw.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        shipping_order so = shippingOrderSr.GetByID(new Object[] { orderid });

                        //检查数据
                        if (string.IsNullOrEmpty(so.DEST_WH_GID))
                        {
                            throw new BusinessException(string.Format("{0}," + "OutboundInfoService_000052".R(), orderid));
                        }

                        List<shipping_detail_history> sodh = new List<shipping_detail_history>();
                        // The history ID filter applies to every order in the list. Rows already
                        // flagged as in transit, or with no shipped quantity, are excluded in both
                        // branches.
                        if (!string.IsNullOrEmpty(shippinghistoryids))
                        {
                            List<string> historyids = shippinghistoryids.Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries).ToList();
                            sodh = shippingOrderDetailSr.GetByQuery(q => q.SHIPPING_ORDER_ID == orderid && q.IS_SHIPPING_INTRANSIT == "N" && q.SHIPPED_QTY > 0 && historyids.Contains(q.SHIPPING_HISTORY_ID), true, false).ToList();
                        }
                        else
                        {
                            sodh = shippingOrderDetailSr.GetByQuery(q => q.SHIPPING_ORDER_ID == orderid && q.IS_SHIPPING_INTRANSIT == "N" && q.SHIPPED_QTY > 0, true, false).ToList();
                        }
                        // When no row qualifies, only this order fails, and the loop continues
                        // with the next ID.
                        if (sodh == null || sodh.Count == 0)
                        {
                            throw new BusinessException(string.Format("{0}," + "OutboundInfoService_000198".R(), orderid));
                        }
                        SyncResult result = outBoundFunction.SaveShippingIntransit(sourceSrc, uw, so, sodh, null);
                        results.Add(result);
                        // The operation is logged within the same transaction, so it is rolled
                        // back together with the offset on failure.
                        ShippingOrderOperationNew(orderid, "OutboundInfoService_000001", string.Empty,
                            "OutboundInfoService_000199", "SHIPPING_INTRANSIT");
                        uw.Commit(true);
                        transaction.Commit();
                        // A successful order adds a second entry after the one from
                        // SaveShippingIntransit, giving two results per success and one per
                        // failure.
                        results.Add(new SyncResult() { WH_ID = "", DATA_ID = orderid, DATA_LINE_ID = "", IS_OK = "Y", ERROR_MSG = "OutboundInfoService_000200".R() });

                    }
                    catch (Exception ex)
                    {
                        transaction.Rollback();
                        uw.Reset();
                        // The unit of work is reset here, so pending changes from a failed
                        // order do not remain tracked when the next order is processed.
                        results.Add(new SyncResult() { WH_ID = "", DATA_ID = orderid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = "OutboundInfoService_000081".R() + ":" + ex.Message });
                    }
                }
            }

            // Results follow the order of the IDs in the input string.
            return results;
        }
        #endregion

    }
}
