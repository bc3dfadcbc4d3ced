/*
 * Copies existing shipping orders into another warehouse as new orders.
 * SaveShippingOrderToExtWareHouse loads each order with its partner, transport, UDF, detail, lot
 * and detail-UDF rows and maps them onto edit DTOs with WmsAutoMapper. It gives each copy a new
 * number from the target warehouse, resets status and totals, and passes the batch to
 * _outboundInfoService.SaveShippingOrder on the target container. Problems are gathered into one
 * error string, which decides IS_OK in the returned SyncResult. OutWarehousePalletShipping wraps
 * that call for a single order, fixing the log transaction id first and skipping UDF mapping.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.Framework;
using Quantum.Framework.QueryEx;
using Quantum.Framework.WebApp;
using SCM.Contract.Common.Enum;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Printing;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.Contract.WMS7.IService;
using Quantum.Framework.Core;
using SCM.WMS7.DTO.Model;
using SCM.WMS7.DTO.Tree;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        //出库单整单赋值接口
        public SyncResult SaveShippingOrderToExtWareHouse(List<string> orderIds, string palletSkuId, IWmsWorkContext unity, WHConfigQueryDTO towh, bool isIgnoreUdf = false)
        {
            // GetUnityContainer takes towh by ref, so it may replace the caller's towh. tounity is
            // the target-side container and is used only for the final save, while coreServices
            // reads the source orders through unity.
            var tounity = UnityTool.GetUnityContainer(ref towh);
            var coreServices = unity.Resolve<CrudRepositoryBase>();

            // err collects messages from every order and from the save results. Any text left in
            // it at the end turns IS_OK to "N".
            var err = string.Empty;
            var importmodels = new List<object>();
            var ids = new List<string>();
            var OwnerId = "";
            // Ids that match no order are simply absent from this list; the method returns early
            // only when none of them match.
            var sOrderList = coreServices.GetByQuery<shipping_order>(x => orderIds.Contains(x.SHIPPING_ORDER_ID), true);

            Dictionary<string, string> rk_O_Ids = new Dictionary<string, string>();
            if (sOrderList.Count == 0)
            {
                // err is still empty at this point, so the message always lists the requested ids.
                return new SyncResult()
                {
                    IS_OK = "N",
                    ERROR_MSG = string.IsNullOrEmpty(err) ? "系统找不到出库单[" + string.Join(",", orderIds) + "]" : err
                };
            }
            else
            {
                //获取当前需要复制的所有单据信息
                var sOrderIds = sOrderList.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();

                // Each child table is fetched once for the whole batch and matched per order in
                // memory below, rather than queried once per order.
                List<shipping_trade_partner> stpartners = coreServices.GetByQuery<shipping_trade_partner>(s => sOrderIds.Contains(s.SHIPPING_ORDER_ID), true);
                List<shipping_transport> transports = coreServices.GetByQuery<shipping_transport>(s => sOrderIds.Contains(s.SHIPPING_ORDER_ID), true);
                List<shipping_udf> soudfs = coreServices.GetByQuery<shipping_udf>(s => sOrderIds.Contains(s.SHIPPING_ORDER_ID), true);
                List<shipping_order_detail> sDetails = coreServices.GetByQuery<shipping_order_detail>(s => sOrderIds.Contains(s.SHIPPING_ORDER_ID), true);
                List<shipping_detail_lot> sDetailLots = coreServices.GetByQuery<shipping_detail_lot>(s => sOrderIds.Contains(s.SHIPPING_ORDER_ID), true);
                List<shipping_detail_udf> sDetailsUdfs = coreServices.GetByQuery<shipping_detail_udf>(s => sOrderIds.Contains(s.SHIPPING_ORDER_ID), true);

                OwnerId = "";
                foreach (shipping_order sorder in sOrderList)
                {
                    ShippingOrderEditDTO S_Order = new ShippingOrderEditDTO
                    {

                    };

                    #region 表头赋值
                    //1.整单赋值
                    WmsAutoMapper.Mapper.Map(sorder, S_Order);
                    // List.Find returns the first matching row, or null when the order has none.
                    var stpartner = stpartners.Find(s => s.SHIPPING_ORDER_ID == sorder.SHIPPING_ORDER_ID);
                    WmsAutoMapper.Mapper.Map(stpartner, S_Order);
                    var transport = transports.Find(s => s.SHIPPING_ORDER_ID == sorder.SHIPPING_ORDER_ID);
                    WmsAutoMapper.Mapper.Map(transport, S_Order);
                    //需要跳过UDF的时候，不映射
                    if (!isIgnoreUdf)
                    {
                        var soudf = soudfs.Find(s => s.SHIPPING_ORDER_ID == sorder.SHIPPING_ORDER_ID);
                        WmsAutoMapper.Mapper.Map(soudf, S_Order);
                    }
                    // The number comes from the target warehouse's sequence. It is added to ids
                    // before the detail check, so an order later skipped for having no lines still
                    // appears in DATA_ID.
                    S_Order.SHIPPING_ORDER_ID = NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_ORDER", towh);//获取发货单新单号
                    ids.Add(S_Order.SHIPPING_ORDER_ID);
                    #endregion
                    #region 通用信息
                    // Header values copied from the source are overwritten here so the copy starts
                    // as a fresh order, with zero totals, flags set to "N" and no destination
                    // warehouse.
                    S_Order.ORDER_DATE = DateTime.Now;
                    S_Order.ORDER_FROM_SC = "FromImport";
                    S_Order.PRIORITY = "Middle";
                    S_Order.IS_BILLING = "N";
                    S_Order.IS_WAVE = "N";
                    S_Order.IS_CANCEL = "N";
                    S_Order.IS_EDI_SYNC = "N";
                    S_Order.IS_EDI_SYNC_T = "N";

                    S_Order.IS_INVOICE_PRINT = "N";
                    S_Order.IS_RECEIPT_PRINT = "N";
                    S_Order.TOTAL_ALLOCATED_QTY = 0;
                    S_Order.TOTAL_AMOUNT = 0;
                    S_Order.TOTAL_CASE_QTY = 0;
                    S_Order.TOTAL_GROSS_WGT = 0;
                    S_Order.TOTAL_INVOICE_AMOUNT = 0;
                    S_Order.TOTAL_NET_WGT = 0;
                    S_Order.TOTAL_PICKED_QTY = 0;
                    S_Order.TOTAL_PREALLOCATED_QTY = 0;
                    S_Order.TOTAL_REP_CONFIRM_QTY = 0;
                    S_Order.TOTAL_REP_QTY = 0;
                    S_Order.TOTAL_REVIEWED_QTY = 0;
                    S_Order.TOTAL_SHIPPED_QTY = 0;
                    S_Order.TOTAL_STOCKUP_QTY = 0;
                    S_Order.TOTAL_VOLUME = 0;
                    S_Order.DEST_WH_GID = null;
                    S_Order.DEST_WH_ID = null;
                    //原出库单号
                    S_Order.SO_UDF25 = sorder.SHIPPING_ORDER_ID;
                    //外部订单号
                    S_Order.EXTERNAL_ORDER_ID = string.IsNullOrEmpty(sorder.EXTERNAL_ORDER_ID) ? sorder.SHIPPING_ORDER_ID + "."
                        + sorder.WH_ID.Replace("Telvovik.", "") : sorder.EXTERNAL_ORDER_ID;
                    // Like SO_UDF25, this keeps the source order id. The external id set above
                    // falls back to the source id plus WH_ID with "Telvovik." removed, so SO001 at
                    // Telvovik.WH1 gives SO001.WH1.
                    S_Order.EXTERNAL_ORDER_ID2 = sorder.SHIPPING_ORDER_ID;
                    // This is overwritten on every pass, so OTHER_INFO reports the owner of the
                    // last order processed.
                    OwnerId = S_Order.OWNER_ID;
                    #endregion

                    #region 行明细赋值
                    List<ShippingOrderDetailEditDTO> Details_new = new List<ShippingOrderDetailEditDTO>();//定义新明细列表
                    var orderDetailList = sDetails.Where(q => q.SHIPPING_ORDER_ID == sorder.SHIPPING_ORDER_ID).ToList();//获取对应发货订单明细;


                    // With a pallet SKU, only lines for that SKU are copied; otherwise every line
                    // of the order is copied.
                    if (!string.IsNullOrWhiteSpace(palletSkuId))
                        orderDetailList = sDetails.Where(q => q.SHIPPING_ORDER_ID == sorder.SHIPPING_ORDER_ID && q.SKU_ID == palletSkuId).ToList();//获取对应发货订单明细;

                    if (!StringHelper.IsEmpty(orderDetailList))
                    {
                        foreach (var dm in orderDetailList)
                        {
                            ShippingOrderDetailEditDTO detail_Edit = new ShippingOrderDetailEditDTO();

                            WmsAutoMapper.Mapper.Map(dm, detail_Edit);
                            // Lot and detail UDF rows are keyed by order id and LINE_ID, so each
                            // lookup matches the row for this source line.
                            var sdetailLot = sDetailLots.Find(q => q.SHIPPING_ORDER_ID == dm.SHIPPING_ORDER_ID && q.LINE_ID == dm.LINE_ID);
                            WmsAutoMapper.Mapper.Map(sdetailLot, detail_Edit);
                            if (!isIgnoreUdf)
                            {
                                var sdetailsUdf = sDetailsUdfs.Find(q => q.SHIPPING_ORDER_ID == dm.SHIPPING_ORDER_ID && q.LINE_ID == dm.LINE_ID);
                                WmsAutoMapper.Mapper.Map(sdetailsUdf, detail_Edit);
                            }

                            // Lines are pointed at the new order number and reset to New, with
                            // zero picked, preallocated and shipped quantities. ORDER_QTY keeps
                            // its copied value.
                            detail_Edit.SHIPPING_ORDER_ID = S_Order.SHIPPING_ORDER_ID;
                            detail_Edit.ORDER_STATUS_SC = OrderStatus.New.ToString();
                            detail_Edit.PICKED_QTY = 0;
                            detail_Edit.PREALLOCATED_QTY = 0;
                            detail_Edit.SHIPPED_QTY = 0;
                            Details_new.Add(detail_Edit);
                        }
                        S_Order.ShippingOrderDetailList = new List<ShippingOrderDetailEditDTO>();
                        S_Order.ShippingOrderDetailList.AddRange(Details_new);
                        // For example, copied lines with ORDER_QTY 5 and 3 give a total of 8.
                        S_Order.TOTAL_ORDER_QTY = Details_new.Sum(s => s.ORDER_QTY);
                    }
                    else
                    {
                        // The order is skipped but the loop continues, so the other orders are
                        // still saved and the overall result reports "N".
                        err = err + "发货订单:" + sorder.SHIPPING_ORDER_ID + " 没有明细信息";
                        continue;
                    }
                    #endregion

                    importmodels.Add(S_Order);
                }
            }
            // All built orders are saved in one call on the target container. This call runs even
            // when importmodels is empty.
            var retResult = _outboundInfoService.SaveShippingOrder("", importmodels, tounity, towh, false, false, execResult2nd, true);

            // Each returned entry is a list whose second element is a message. It is appended with
            // ";" even when null, so any returned entry makes IS_OK "N".
            if (retResult != null && retResult.Count > 0)
            {
                foreach (List<object> result in retResult)
                {
                    if (result[0] is ReceiptEditDTO rdto && rk_O_Ids.ContainsValue(rdto.RECEIPT_ID))
                    {
                        err = err + rk_O_Ids.First(x => x.Value == rdto.RECEIPT_ID).Key + ",";
                    }
                    err = err + result[1]?.ToString() + ";";
                }
            }
            // DATA_ID joins the new order numbers with commas.
            return new SyncResult()
            {
                DATA_ID = string.Join(",", ids.ToArray()),
                OTHER_INFO = OwnerId,
                IS_OK = string.IsNullOrEmpty(err) ? "Y" : "N",
                ERROR_MSG = err
            };
        }

        /// <summary>
        /// 指定跨库的Transaction
        /// </summary>
        /// <param name="orderId">OMS订单ID</param>
        /// <param name="palletSkuId">板的SKU</param>
        /// <param name="unity">WMS公共服务</param>
        /// <param name="towh">目标库</param>
        /// <returns></returns>
        public SyncResult OutWarehousePalletShipping(string orderId, string palletSkuId, string transactionId,
            IWmsWorkContext unity, WHConfigQueryDTO towh)
        {
            // The caller's transaction id is reused so that log lines from both warehouses share
            // it; without one, the current id is set again.
            if (!string.IsNullOrEmpty(transactionId))
            {
                LogEx.SetTransactionId(transactionId);
            }
            else
            {
                LogEx.SetTransactionId(LogEx.GetTransactionId());
            }

            LogEx.LogInfo($"后端处理：OutWarehousePalletShipping: orderId:{orderId},- {towh.WH_GID} 仓库");

            SyncResult result = new SyncResult();
            // isIgnoreUdf is passed as true, so header and line UDF rows are not copied on this
            // path. The SyncResult created above is replaced by this result.
            result = SaveShippingOrderToExtWareHouse(new List<string>() { orderId }, palletSkuId, unity, towh, true);
            LogEx.LogInfo($"后端处理：SaveShippingOrderToExtWareHouse: SyncResult:" + result.JsonSerializer());

            return result;
        }
    }
}
