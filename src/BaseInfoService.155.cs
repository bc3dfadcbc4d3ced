/*
 * Confirms picks in bulk, one shipping order at a time. It loads the pick detail rows for the
 * given pick IDs and reports any IDs that matched no row. It caches SKU data, reserves numbers,
 * and loads all order data for the affected orders in one pass. The shared pickDatas object is
 * then registered and set to one order's slice before ConfirmAccordingWithOrder runs inside that
 * order's own transaction. The result holds one SyncResult per order, plus an error entry for
 * unmatched IDs or for empty input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Component;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Enumeration;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.NextNumGen;
using Quantum.FrameWorkCore.WebApp;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Custom;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        public List<SyncResult> PickAccordingWithOrder(List<string> pickIds)
        {
            var rs = new List<SyncResult>();
            // A null or empty list skips all work and returns a single error entry from the else
            // branch.
            if (pickIds != null && pickIds.Count > 0)
            {
                var tmpCacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
                var shippingPickService = unity.Resolve<IShippingPickService>();
                var pickDatas = unity.Resolve<ShippingOrderRelatedData>();
                var nextNumGen = unity.Resolve<NextNumGenProvide>();
                //填充数据包装类
                shippingPickService.SetRelatedData(pickDatas);
                //根据拣货ID获取拣货明细
                var pickDetails= unity.Resolve<CrudRepositoryBase>().GetByQuery<shipping_pick_detail>(n=> pickIds.Contains(n.PICK_ID), asNoTracking: false);
                // Each group becomes one transaction, so a failing order does not undo orders
                // already committed.
                List<IGrouping<string, shipping_pick_detail>> orderPicks = pickDetails.GroupBy(n => n.SHIPPING_ORDER_ID).ToList();
                // The counts compare detail rows with IDs, and one pick may have several rows. For
                // example, 2 IDs with 3 rows makes the counts differ, but Except finds nothing, so
                // the check on the next lines adds no error.
                if (pickDetails.Count != pickIds.Count)
                {
                    var rr = pickIds.Except(pickDetails.Select(n => n.PICK_ID));
                    if (rr.Count() > 0)
                    {
                        rs.Add(new SyncResult { IS_OK = "N", ERROR_MSG = C.R("PICK_ID") + C.R("TradePartner_000002") + ":" + String.Join(",", rr) });
                    }
                }
                // When no rows match, the list may already hold the unmatched-ID error from above.
                if (pickDetails.Count == 0)
                {
                    return rs;
                }
                //添加货主到缓存
                var owner = pickDetails.First().SKU_OWNER_ID;
                var skuIds = pickDetails.Select(n => n.SKU_ID).Distinct().ToArray();
                // The SKUs of every row are cached under the owner of the first row only.
                tmpCacheOwnerInfo.CacheOutboundSkuInfos(owner, skuIds);
                nextNumGen.IsEnable = true;
                // The number of reserved INV_TRANS numbers is twice the row count: 5 detail rows
                // reserve 10.
                nextNumGen.PreGenNumber(NextNumGenService.INV_TRANS, pickDetails.Count * 2);
                //获取所有的订单号集合
                List<string> orderIds = orderPicks.Select(n => n.Key).ToList();
                //获取订单头表
                var order = new List<shipping_order>();
                var process = new List<shipping_process>();
                var processList = new List<shipping_process_list>();
                var tp = new List<shipping_trade_partner>();
                var transport = new List<shipping_transport>();
                var udf = new List<shipping_udf>();
                var orderDetails = new List<shipping_order_detail>();
                var orderStockup = new List<shipping_stockup_detail>();
                var orderEquipment = new List<shipping_equipment_detail>();
                var lotAttrs = new List<lot_attribute>();
                //通过订单ID集合获取出货单头及其所有明细数据
                pickDatas.Fill(orderIds, order, process, processList, null, tp, transport, udf, orderStockup, orderEquipment);
                // Order detail rows and lot attributes are loaded from the grouped picks.
                pickDatas.Fill(orderPicks, orderDetails, lotAttrs);
                //循环订单组
                foreach (var orderPick in orderPicks)
                {
                    string orderId = orderPick.Key;
                    //事务
                    using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
                    {
                        try
                        {
                            // The order is registered before SetData fills it with this order's
                            // rows, filtered from the bulk lists.
                            pickDatas.Register(orderId);
                            //填充数据包装类
                            pickDatas.SetData(
                                        order.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId),
                                        process.FirstOrDefault(n => n.ORDER_ID == orderId),
                                        processList.Where(n => n.ORDER_ID == orderId).ToList(),
                                        null,
                                        orderDetails.Where(n => n.SHIPPING_ORDER_ID == orderId).ToList(),
                                        null,
                                        lotAttrs,
                                        tp.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId),
                                        transport.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId),
                                        udf.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId),
                                        orderStockup.Where(n => n.SHIPPING_ORDER_ID == orderId).ToList(),
                                        orderEquipment.Where(n => n.SHIPPING_ORDER_ID == orderId).ToList());
                            // Only the pick IDs belonging to this order's group are passed on.
                            shippingPickService.ConfirmAccordingWithOrder(orderPick.Select(n => n.PICK_ID).ToList());
                            tran.Commit();
                            rs.Add(new SyncResult { IS_OK = "Y", DATA_ID = orderId });
                        }
                        catch (Exception ex)
                        {
                            // The exception text becomes the order's error result, and the loop
                            // then moves on to the next order.
                            rs.Add(new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message, DATA_ID = orderId });
                            // The unit of work is reset before the rollback.
                            _unitofWork.Reset();
                            //回滚事务
                            tran.Rollback();
                        }
                    }
                }
            }
            else
            {
               rs.Add(new SyncResult { IS_OK = "N", ERROR_MSG = C.R("PICK_ID") + C.R("WebApiService_000360") });
            }
            return rs;
        }

    }
}
