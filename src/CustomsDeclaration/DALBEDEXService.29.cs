using SCM.WMS7.DTO;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.MessageEx;
using Quantum.FrameWorkCore.Models;
using Quantum.FrameWorkCore.UserSession;
using SCM.Contract.WebWork;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DALBEDEXService : BaseService, IYLYNService, IAppService
    {
        /// <summary>
        /// 根据运单号和次序号获取可发运的总数
        /// </summary>
        /// <param name="waybillNo"></param>
        /// <param name="CUSTOMER_ID"></param>
        /// <returns></returns>
        public object GetSkuStockUpDetailByWayBillNo(string waybillNo, string tnNo, string CUSTOMER_ID)
        {
            var orderList = this.CheckShippinggOrderByRoute(waybillNo, tnNo, CUSTOMER_ID);

            // Stock-up quantity per item, summed over the orders on this user's route.
            var serchData = _repo.GetByQuery<v_shipping_detail_list>(d => orderList.Contains(d.SHIPPING_ORDER_ID), true).GroupBy(d => new { d.SKU_ID, d.SKU_NAME }).Select(d => new
            {
                d.Key.SKU_ID,
                d.Key.SKU_NAME,
                QTY = d.Sum(s => s.STOCKUP_QTY)
            });
            return serchData;
        }


        /// <summary>
        /// 检查订单的路线是否包含用户 过滤订单
        /// </summary>
        /// <param name="waybillNo"></param>
        /// <param name="CUSTOMER_ID"></param>
        /// <returns></returns>
        public List<string> CheckShippinggOrderByRoute(string waybillNo, string tnNo, string CUSTOMER_ID)
        {
            var userID = UserContext.GetLoginUser().UserID;
            var soList = _repo.GetByQuery<v_shipping_list>(d => d.WAYBILL_NO == waybillNo && d.TRAILER_NUMBER == tnNo && d.CUSTOMER_ID == CUSTOMER_ID);

            // A user with no ID sees no orders, so every lookup built on this list comes back
            // empty.
            if (string.IsNullOrEmpty(userID))
            {
                return new List<string>();
            }
            else
            {
                // The route is matched as a substring of the user ID, and orders with no route are
                // always left out.
                return soList.FindAll(d => !string.IsNullOrEmpty(d.ROUTE) && d.ROUTE.Contains(userID)).Select(d => d.SHIPPING_ORDER_ID).ToList();
            }
        }

        public object GetStockUpDetailBySku(string waybillNo, string TrailerNumber, string CustomerrID, string SkuID)
        {
            var orderList = this.CheckShippinggOrderByRoute(waybillNo, TrailerNumber, CustomerrID);

            var serchData = _repo.GetByQuery<v_shipping_stockup_detail>(d => orderList.Contains(d.SHIPPING_ORDER_ID) && d.CUSTOMER_ID == CustomerrID && d.SKU_ID == SkuID, true);
            return
                new
                {
                    GirdList = serchData.GroupBy(d => new { d.SKU_ID, d.LOC, d.PRODUCE_DATE }).Select(d => new
                    {
                        d.Key.SKU_ID,
                        d.Key.LOC,
                        d.Key.PRODUCE_DATE,
                        STOCKUP_QTY = d.Sum(s => s.STOCKUP_QTY),
                        PICKED_QTY = d.Sum(s => s.PICKED_QTY)
                    }),
                    SUM_PICKED_QTY = serchData.Sum(d => d.PICKED_QTY),
                    SUM_STOCKUP_QTY = serchData.Sum(d => d.STOCKUP_QTY)
                };


        }

#if CANNOT_COMPILE // never called; ValidWaybillMathcCustomer (for an order and for a stock-up line) is written nowhere in the tree
        /// <summary>
        /// 检查库位是否要全扫
        /// </summary>
        /// <param name="waybillNo"></param>
        /// <param name="CustomerID"></param>
        /// <param name="Sku"></param>
        /// <param name="Loc"></param>
        /// <returns></returns>
        public bool CheckLocInvIsWholePick(string waybillNo, string TrailerNumber, string CustomerID, string Sku, string Loc)
        {
            LogEx.LogInfo("查询相关数据");

            // Only stock-up lines with status 10 or 20 are counted at this location.
            var stockupDetailList = _repo.GetByQuery<shipping_stockup_detail>(p => p.LOC == Loc && p.SKU_ID == Sku && new int[] { 10, 20 }.Contains(p.STOCKUP_STATUS_SC), true);
            var ordersID = stockupDetailList.Select(d => d.SHIPPING_ORDER_ID).Distinct();
            var pickList = _repo.GetQueryableByQuery<shipping_pick_detail>(p => ordersID.Contains(p.SHIPPING_ORDER_ID) && p.LOC == Loc && p.SKU_ID == Sku).ToList();
            var invList = _repo.GetByQuery<vinventory>(p => p.SKU_ID == Sku && p.LOC == Loc && p.AVAILABLE_QTY > 0, true, true);
            var shippignOrder = _repo.GetByQuery<shipping_order>(p => ordersID.Contains(p.SHIPPING_ORDER_ID), true);

            LogEx.LogInfo("检查数据");


            // Collects waybills of orders at this location that fail the customer and trailer
            // match. Any such order blocks a whole pick.
            var customerIDList = shippignOrder.Where(d => !ValidWaybillMathcCustomer(CustomerID, TrailerNumber, d)).Select(d => d.WAYBILL_NO).Distinct();
            
            var stockUpQTY = stockupDetailList.FindAll(d => ValidWaybillMathcCustomer(CustomerID, TrailerNumber, d)).Sum(d => d.STOCKUP_QTY);
            // With this setting on, quantity already picked counts as taken from the location.
            // Otherwise quantity allocated to picks is used.
            var IsPickQTY = CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10190");
            var pickedQTY = pickList.Sum(d => d.ALLOCATED_QTY);
            if (IsPickQTY)
            {
                pickedQTY = pickList.Sum(d => d.PICKED_QTY);
            }
            var invQTY = invList.Sum(d => d.AVAILABLE_QTY);


            // The location must be picked whole only when its available stock equals exactly what
            // is still to be picked from it, and no order there belongs to another waybill.
            if (invQTY ==
                (stockUpQTY - pickedQTY)
                && customerIDList.Any() == false
                )
            {
                return true;
            }
            else
            {
                return false;
            }
        }
#endif

        /// <summary>
        /// 根据ID查询
        /// </summary>
        /// <param name="receiptID"></param>
        /// <returns></returns>
        public object GetSkuListByReceiptID(string receiptID)
        {
            var DetailList = GetReceiptDetailList(receiptID);

            if (DetailList == null || DetailList.Count == 0)
            {
                throw new Exception("订单" + receiptID + "没有入库明细!");
            }

            // Only lines with status 15 or higher can be received.
            DetailList = DetailList.FindAll(d => d.RECEIPT_STATUS_SC >= 15);
            if (DetailList == null || DetailList.Count == 0)
            {
                throw new Exception("订单" + receiptID + "没有可收货的入库明细!");
            }
            // Each item is listed once, even when it appears on several lines.
            var list = DetailList.Select(d => new { d.SKU_ID, d.SKU_NAME }).Distinct().ToList();
            return list;
        }

        /// <summary>
        /// 根据收货单号和货品id和数量
        /// </summary>
        /// <param name="receiptID">收货单号</param>
        /// <param name="skuID">货品</param>
        /// <param name="receivedQty">收货数量</param>
        /// <param name="productDate">生产日期</param>
        public void RecevingBySku(string receiptID, string skuID,decimal receivedQty, DateTime productDate, string loc, string lpn = null)
        {
            // Only lines still short of their expected quantity are taken, in receipt and line
            // order, so the received amount fills the earliest open lines first.
            var recptList = _repo.GetQueryableByQuery<receipt_detail>(p => receiptID == p.RECEIPT_ID && p.RECEIVED_QTY < p.EXPECTED_QTY && p.SKU_ID == skuID).OrderBy(o => o.RECEIPT_ID).ThenBy(s => s.LINE_ID).ToList();

            CheckReceiptDetailExists(recptList);


            // Total open quantity over the matching lines. A null sum counts as zero in the check
            // below.
            var recvingQty = recptList.Sum(p => p.EXPECTED_QTY - p.RECEIVED_QTY);
            CheckReceiveQty(recvingQty ?? 0, receivedQty);

            var processor = _unity.Resolve<SCM.WMS7.Service.Common.Processor.ReceivingProcessor>();

            //根据订单明细查询批次
            var lineIdList = recptList.Select(d => d.LINE_ID);
            var recptLotList = _repo.GetByQuery<receipt_detail_lot>(n => receiptID == n.RECEIPT_ID && lineIdList.Contains(n.LINE_ID), true);

            var p = new ReceivingParameter();
            p.ConvertPackQuantity = false;
            var tran = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                var historyList = new List<receipt_detail_history>();
                foreach (var detailItem in recptList)
                {
                    // Each receipt line must have a lot row, otherwise First throws and the whole
                    // booking is rolled back.
                    var recptLot = recptLotList.First(p => p.RECEIPT_ID == detailItem.RECEIPT_ID && p.LINE_ID == detailItem.LINE_ID);
                    recptLot.PRODUCE_DATE = productDate;
                    processor.SetPara(false, p, "手工收货", null);
                    processor.SetProcessData(detailItem, null, null, true, false, false, true, false, false, false);
                    var detailHistory = _inboundFunction.GenerateReceiptDetailHistory(detailItem, recptLot);
                    recvingQty = detailHistory.RECEIVED_QTY;
                    // A line's open quantity larger than what is left to book is cut down to the
                    // remainder, and the remainder drops to zero. Example: 30 left and lines open
                    // for 20 and 25 give 20 on the first line and 10 on the second.
                    if (recvingQty > receivedQty)
                    {
                        detailHistory.RECEIVED_QTY = receivedQty;
                        receivedQty = decimal.Zero;
                    }
                    else
                    {
                        // Otherwise the whole open quantity of the line is booked and subtracted
                        // from what is left.
                        receivedQty = CommonMethod.GetDecReduce(receivedQty, detailHistory.RECEIVED_QTY);
                    }

                    detailHistory.LPN_ID = lpn;
                    detailHistory.LOC = loc;

                    processor.Exceute(new List<ReceiptDetailHistoryEditDTO> { detailHistory });
                    // Each line is saved inside the same transaction, so the next line's
                    // processing can see it, yet a failure on any line still rolls back every
                    // line.
                    _unitofWork.Commit();
                    historyList.AddRange(processor.Data);
                    // The loop ends once the given quantity is used up, so later open lines stay
                    // untouched.
                    if (receivedQty <=decimal.Zero)
                    {
                        break;
                    }
                }
                _unitofWork.Commit();
                tran.Commit();
            }
            catch (Exception ex)
            {
                try
                {
                    // The unit of work is reset before the rollback so pending changes are not
                    // kept for a later commit.
                    _unitofWork.Reset();
                    tran.Rollback();

                }
                catch (Exception e)
                {
                    LogEx.LogDebug(e.Message);
                }

                throw ex;
            }
            finally
            {
                tran.Dispose();
                // The event log is sent on a separate scope whether the booking succeeded or
                // failed.
                ScopedTask.Run((taskUnity) =>
                {
                    taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                });
            }
        }
    }
}
