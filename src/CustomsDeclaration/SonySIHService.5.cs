/*
 * Runs custom shipping for selected shipping lines, and decides whether serial verification codes
 * may still be shown during shipping and receiving. ShippingExec picks up detail rows with
 * allocated quantity and caps how many orders it handles. For each order it runs the pick
 * processor and then the shipping processor line by line, binds the line's collected serial
 * records, then writes order totals and status and notifies the order system. Each order runs in
 * its own database transaction, and a flag column marks its lines while it runs. The verification
 * methods compare collected serial pack quantities against a percentage of the line's quantity,
 * and two query methods page views into DTOs.
 */
using Autofac;
using Dapper;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extension;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.Component.CustomUidTool;
using SCM.WMS7.DTO.Api.ButterflyBPMApi;
using SCM.WMS7.DTO.Api.PandoraApi;
using SCM.WMS7.DTO.Api.PandoraApi.GoldenCarInOutBound;
using SCM.WMS7.DTO.Api.PandoraApi.RFSerialReceiver;
using SCM.WMS7.DTO.Api.QuickOrderApi;
using SCM.WMS7.DTO.Api.QuickOrderApi.QuickOrderSoNet;
using SCM.WMS7.DTO.Api.QuickOrderApi.ResultModel;
using SCM.WMS7.DTO.Api.RabbitMQ;
using SCM.WMS7.DTO.Api.ZentatorApi;
using SCM.WMS7.DTO.Api.ZentatorCodeManageService;
using SCM.WMS7.DTO.Api.ZentatorCodeManageService.ResultModel;
using SCM.WMS7.DTO.Api.SonyApi;
using SCM.WMS7.DTO.Api.SonyApi.ALC;
using SCM.WMS7.DTO.Api.SonyApi.ALC.BizModle;
using SCM.WMS7.DTO.Api.SonyApi.Common.Response;
using SCM.WMS7.DTO.Api.SonyApi.PackageCode.Request;
using SCM.WMS7.DTO.Api.SonyApi.V31;
using SCM.WMS7.DTO.Api.SonyApi.V31.BPMDeliveryManage;
using SCM.WMS7.DTO.Api.SonyApiDTO;
using SCM.WMS7.DTO.Api.SonyOne;
using SCM.WMS7.DTO.AreaBalance;
using SCM.WMS7.DTO.Authorize;
using SCM.WMS7.DTO.Common.WorkOrderManage;
using SCM.WMS7.DTO.Customization.LD;
using SCM.WMS7.DTO.Customization.SonyP5F;
using SCM.WMS7.DTO.Customization.SonyP5F.BPMDelivery;
using SCM.WMS7.DTO.Customization.SonyP5F.BPMWarehousing;
using SCM.WMS7.DTO.Customization.SonyP5F.Print;
using SCM.WMS7.DTO.Customization.SonyP5F.Print.Results;
using SCM.WMS7.DTO.Customization.SonyP5F.Reprint.Results;
using SCM.WMS7.DTO.Customization.SonyP5F.SJSerialReceiving;
using SCM.WMS7.DTO.Customization.SonySIH;
using SCM.WMS7.DTO.Customization.SonySIH.MES.Param;
using SCM.WMS7.DTO.Customization.SonySIH.MES.Results;
using SCM.WMS7.DTO.Customization.SonySIH.Print;
using SCM.WMS7.DTO.Customization.SonySIH.Print.Results;
using SCM.WMS7.DTO.Customization.SonySIH.Reprint;
using SCM.WMS7.DTO.Customization.SonySIH.Reprint.Results;
using SCM.WMS7.DTO.DataBlock;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Export;
using SCM.WMS7.DTO.Extend;
using SCM.WMS7.DTO.Flow;
using SCM.WMS7.DTO.Interface.Collection;
using SCM.WMS7.DTO.Interface.Outbound;
using SCM.WMS7.DTO.Inventory;
using SCM.WMS7.DTO.Message;
using SCM.WMS7.DTO.Message.Carton;
using SCM.WMS7.DTO.Message.Carton.CreatePack;
using SCM.WMS7.DTO.Message.Create;
using SCM.WMS7.DTO.Message.Monitor;
using SCM.WMS7.DTO.Message.Pick;
using SCM.WMS7.DTO.Message.QueryOrderOutBound;
using SCM.WMS7.DTO.Message.Receipt;
using SCM.WMS7.DTO.Message.Select;
using SCM.WMS7.DTO.Message.Shipping;
using SCM.WMS7.DTO.Mobile;
using SCM.WMS7.DTO.Message.SpecialBuyWarehousing;
using SCM.WMS7.DTO.Oms.Create;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.DTO.StandardWork;
using SCM.WMS7.DTO.Synergism;
using SCM.WMS7.DTO.Synergism.AsnCreate;
using SCM.WMS7.DTO.SyncData;
using SCM.WMS7.DTO.SyncData.PlatformMessage;
using SCM.WMS7.DTO.SyncData.SonyApiInBound;
using SCM.WMS7.DTO.SyncData.SonyMinimalistConsignment;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.Common.Utils;
using SCM.WMS7.Service.EquipmentInfo.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Oss;
using SCM.WMS7.Service.Platform.OmsOperateForWms;
using SCM.WMS7.Service.Synergism;
using SCM.WMS7.Service.Synergism.QuickOrderSOInterface;
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Transactions;
using System.Linq.Expressions;
using System.Data;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SonySIHService : BaseService, ISonySIHService
    {
        /// <summary>
        /// Returns one SyncResult per order attempted: IS_OK "Y" on success, or "N" with the
        /// exception message, and a failed order does not stop the rest. count caps how many orders
        /// are handled, so later orders are left for another call. The caller's search object is
        /// changed in place.
        /// </summary>
        public List<SyncResult> ShippingExec(SearchParameters search, int count)
        {
            List<SyncResult> rs = new List<SyncResult>();
            // An empty condition list is rejected; otherwise the ALLOCATED_QTY filter added below
            // would be the only condition and would select every allocated line.
            if (search == null || !search.QueryModel.Items.Any())
            {
                throw new BusinessException("发货执行必须设置执行数据条件");
            }

            // Every timing log below measures from this one start time, so the logged times are
            // cumulative across the whole call, not per order.
            DateTime dtime = DateTime.Now;
            // Only lines with allocated quantity above zero qualify. The condition is added to the
            // caller's own item list, which is cleared and rebuilt further down.
            search.QueryModel.Items.Add(new ConditionItem("ALLOCATED_QTY", QueryMethod.GreaterThan, 0));
            List<v_shipping_detail_list> ds = GetVShippingDetailDatas(search);
            if (!ds.Any())
            {
                throw new BusinessException("没有需要执行自定义发货的数据");
            }

            // Orders keep the order in which their groups first appear. For example, with count 2
            // and rows for orders A, B and C, only A and B are processed.
            var grp = ds.GroupBy(g => g.SHIPPING_ORDER_ID);
            List<string> orderIds = grp.Select(s => s.Key).ToList();
            if (orderIds.Count > count)
            {
                orderIds = orderIds.Take(count).ToList();
            }

            // Line ids come from every selected row, but the order-id condition beside them still
            // limits the serial lookup to the kept orders.
            List<decimal> lineIds = ds.Select(s => s.LINE_ID).Distinct().ToList();
            // The same search object is reused to load serial history rows for these orders and
            // lines. Both SDH_GUID items share one OrGroup so that rows whose SDH_GUID is null or
            // empty are matched.
            search.QueryModel.Items.Clear();
            search.QueryModel.Items.Add(new ConditionItem("SHIPPING_ORDER_ID", QueryMethod.In, orderIds.ToArray()));
            search.QueryModel.Items.Add(new ConditionItem("ORDER_LINE_ID", QueryMethod.In, lineIds.ToArray()));
            search.QueryModel.Items.Add(new ConditionItem() { Field = "SDH_GUID", Method = QueryMethod.EQ, Value = null, OrGroup = "SDH_GUID" });
            search.QueryModel.Items.Add(new ConditionItem() { Field = "SDH_GUID", Method = QueryMethod.EQ, Value = "", OrGroup = "SDH_GUID" });
            List<shipping_serial_detail_history> sd = GetShippingSerialDetailHistoryDatas(search);
            // The processors are resolved once and reused for every order and line.
            // ResetDetailInfo is called on both at the start of each order before they are reused.
            PickProcessor pickProcessor = _unity.Resolve<PickProcessor>();
            ShippingProcessor shippingProcessor = _unity.Resolve<ShippingProcessor>();
            ShippingSerialService shippingSerialService = _unity.Resolve<ShippingSerialService>();
            ShippingOrderOptions opt = new ShippingOrderOptions() { IsNotReloadDetail = false };
            // Only groups whose order id survived the count cap are processed.
            foreach (var item in grp.Where(w => orderIds.Contains(w.Key)))
            {
                //修改订单为发货中
                _unitofWork.DataContext.Database.ExecuteSqlRaw($"UPDATE SHIPPING_DETAIL_UDF SET SOD_UDF24='Y' WHERE SHIPPING_ORDER_ID = {{0}} AND LINE_ID IN ({ string.Join(",", item.Select(s => s.LINE_ID).ToArray())})", item.Key);
                // The SOD_UDF24 = 'Y' flag is committed before the transaction opens, so a
                // rollback cannot undo it. The order id goes in as parameter {0}, while the
                // numeric line ids are joined straight into the SQL text.
                _unitofWork.Commit(true);
                bool isError = false;
                // One transaction per order: a failure rolls back only this order's shipping work.
                var tran = _unitofWork.DataContext.Database.BeginTransaction();
                try
                {
                    LogEx.LogInfo($"ShippingExec,单据{item.Key}耗时:{(DateTime.Now - dtime).TotalMilliseconds}ms");
                    // Running totals over all of the order's lines; they feed UpdateOrderInfo on
                    // both processors after the loop.
                    decimal pickQty = 0;
                    decimal shipQty = 0;
                    pickProcessor.ResetDetailInfo();
                    shippingProcessor.ResetDetailInfo();
                    List<shipping_pick_detail> pickDetails = new List<shipping_pick_detail>();
                    List<shipping_detail_history> hisDetails = new List<shipping_detail_history>();
                    foreach (var ditem in item)
                    {
                        // Each line is picked first. The shipping processor is then given the
                        // detail the pick processor loaded and its pick details, so pick must run
                        // before ship for the same line.
                        pickProcessor.SetProcessData(ditem.SHIPPING_ORDER_ID, ditem.LINE_ID);
                        pickProcessor.SetOptions(opt);
                        pickProcessor.Exceute();
                        pickDetails.AddRange(pickProcessor.PickDetails);
                        decimal pq = pickProcessor.PickDetails.Sum(s => s.PICKED_QTY) ?? 0;
                        pickQty += pq;
                        LogEx.LogInfo($"ShippingExec,单条拣货耗时:{(DateTime.Now - dtime).TotalMilliseconds}ms");

                        shippingProcessor.IgnoreStatus();
                        shippingProcessor.SetOptions(opt);
                        shippingProcessor.SetProcessData(pickProcessor.Detail, null);
                        shippingProcessor.SetPara(null);
                        shippingProcessor.Exceute(pickProcessor.PickDetails);
                        decimal sq = shippingProcessor.Histoies.Sum(s => s.SHIPPED_QTY) ?? 0;
                        shipQty += sq;
                        // Takes a separate list of this line's histories before SaveWholeOrder.
                        // This list is the one handed to the serial binding below, together with
                        // the serial rows matching this order and line.
                        var pdList = new List<shipping_detail_history>(shippingProcessor.Histoies);
                        hisDetails.AddRange(shippingProcessor.Histoies);
                        shippingProcessor.SaveWholeOrder(false);
                        LogEx.LogInfo($"ShippingExec,单条发货耗时:{(DateTime.Now - dtime).TotalMilliseconds}ms");
                        //绑定序列号
                        shippingSerialService.SaveShippingSerialDetail(pdList, sd.Where(w => w.SHIPPING_ORDER_ID == ditem.SHIPPING_ORDER_ID && w.ORDER_LINE_ID == ditem.LINE_ID).ToList());
                        LogEx.LogInfo($"ShippingExec,单条绑定发货序列号耗时:{(DateTime.Now - dtime).TotalMilliseconds}ms");
                    }

                    // Order-level totals are applied once, after all lines. Each processor may
                    // build a SQL string, which is run only when it is non-empty.
                    pickProcessor.UpdateOrderInfo(pickQty);
                    if (!string.IsNullOrEmpty(pickProcessor.ExecSqlStr))
                    {
                        _unitofWork.DataContext.Database.ExecuteSqlRaw(pickProcessor.ExecSqlStr);
                    }

                    shippingProcessor.UpdateOrderInfo(shipQty);
                    if (!string.IsNullOrEmpty(shippingProcessor.ExecSqlStr))
                    {
                        _unitofWork.DataContext.Database.ExecuteSqlRaw(shippingProcessor.ExecSqlStr);
                    }
                    // Saving is staged: first the totals, then any shipping operation records with
                    // the status update, then a second commit.
                    _unitofWork.Commit(true);
                    if (shippingProcessor.ShppingOperations != null && shippingProcessor.ShppingOperations.Any())
                    {
                        _unitofWork.DataContext.shipping_operation.AddRange(shippingProcessor.ShppingOperations);
                    }

                    shippingProcessor.UpdateOrderStatus();
                    _unitofWork.Commit(true);
                    
                    // The order system is notified, and the flag is reset to 'N', before
                    // tran.Commit. If the commit throws, the catch records the order as failed.
                    shippingProcessor.SendMessageToOMS();
                    _unitofWork.DataContext.Database.ExecuteSqlRaw($"UPDATE SHIPPING_DETAIL_UDF SET SOD_UDF24='N' WHERE SHIPPING_ORDER_ID = {{0}} AND LINE_ID IN ({ string.Join(",", item.Select(s => s.LINE_ID).ToArray())})", item.Key);
                    tran.Commit();
                    LogEx.LogInfo($"ShippingExec,单据{item.Key}结束耗时:{(DateTime.Now - dtime).TotalMilliseconds}ms");
                    rs.Add(new SyncResult() { IS_OK = "Y", DATA_ID = item.Key });
                }
                catch (Exception ex)
                {
                    // A failure during reset or rollback is only logged. The order is still
                    // reported as failed, and the finally block runs even after continue.
                    try
                    {
                        _unitofWork.Reset();
                        tran.Rollback();
                    }
                    catch (Exception iex)
                    {
                        LogEx.LogDebug(iex.Message);
                    }

                    isError = true;
                    rs.Add(new SyncResult() { IS_OK = "N", DATA_ID = item.Key, ERROR_MSG = ex.Message });
                    continue;
                }
                finally
                {
                    // On failure the 'N' reset runs here, after the transaction is disposed, and
                    // is committed on its own. The reset inside the transaction was rolled back or
                    // never reached, while the earlier 'Y' had already been committed.
                    tran?.Dispose();
                    if (isError)
                    {
                        _unitofWork.DataContext.Database.ExecuteSqlRaw($"UPDATE SHIPPING_DETAIL_UDF SET SOD_UDF24='N' WHERE SHIPPING_ORDER_ID = {{0}} AND LINE_ID IN ({ string.Join(",", item.Select(s => s.LINE_ID).ToArray())})", item.Key);
                        _unitofWork.Commit(true);
                    }
                }
            }

            return rs;
        }

        /// <summary>
        /// 检查 VAL1 发货完成情况
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public string CheckIsShippingFinish(SonySIHSerialShippingDTO data)
        {
            // The order is found by its external order id; a missing order throws.
            var orderData = _repo.Get<shipping_order>(q => q.EXTERNAL_ORDER_ID == data.EXTERNAL_ORDER_ID, false);
            if (orderData == null)
            {
                throw new BusinessException(string.Format(C.R("VL：{0}，数据不存在"), data.EXTERNAL_ORDER_ID));
            }
            //如果是单据全部Finish返回成功
            //转换明细数据
            var detials = _repo.GetByQuery<v_shipping_detail_list>(q => q.SHIPPING_ORDER_ID == orderData.SHIPPING_ORDER_ID, true, true);
            // SOD_UDF25 is read as a per-line quantity. Text that TryParse cannot parse adds 0.
            decimal VALATotalQty = 0;
            foreach (var n in detials)
            {
                decimal.TryParse(n.SOD_UDF25, out decimal vq);
                VALATotalQty += vq;
            }
            // FINISH means the order quantities summed over all lines equal the summed SOD_UDF25
            // values. For example, lines ordering 10 and 5 with "10" and "5" give FINISH.
            if (detials.Sum(n => n.ORDER_QTY) == VALATotalQty)
            {
                return "FINISH";
            }
            else
            {
                // When the order is not finished, the check narrows to the requested SKU. SKU_ID
                // means this SKU still has order quantity above its recorded total (order 10, "4"
                // recorded). Otherwise the result is SHIPPING_ORDER_ID, which also covers the case
                // where no line has this SKU, since 0 is not greater than 0.
                var itemDetials = detials.Where(n => n.SKU_ID == data.SKU_ID).ToList();
                VALATotalQty = 0;
                foreach (var n in itemDetials)
                {
                    decimal.TryParse(n.SOD_UDF25, out decimal vq);
                    VALATotalQty += vq;
                }
                if (itemDetials.Sum(n => n.ORDER_QTY) > VALATotalQty)
                {
                    return "SKU_ID";
                }
                //单号
                return "SHIPPING_ORDER_ID";
            }
        }

        public string IsShowVerificationCodeByShipping(SonySIHSerialShippingDTO data)
        {
            // Dividing by 100 below treats COLLECT_RATIO as a percentage.
            int configValue = 100;
            //检测
            CheckSerialShippingData(data, true);

            string EXTERNAL_RECEIPT_ID = data.EXTERNAL_RECEIPT_ID;
            // Holds the receipt id without its last character. An empty id throws here, because
            // Substring gets a negative length.
            string EXTERNAL_RECEIPT_ID_IsEnd = data.EXTERNAL_RECEIPT_ID.Substring(0, data.EXTERNAL_RECEIPT_ID.Length - 1);

            var result = _repo.GetByQuery<v_shipping_detail_list>(q => (q.EXTERNAL_ORDER_ID == data.EXTERNAL_ORDER_ID)&& (q.SKU_ID == data.SKU_ID), true, true);
            // A line matches when SOD_UDF1 equals the receipt id, equals the id minus its last
            // character, or minus its own last character equals the id. For id "AB12", the values
            // "AB12", "AB1" and "AB12X" all match.
            result = result.Where(q =>
                                    q.SOD_UDF1 == EXTERNAL_RECEIPT_ID
                                 || q.SOD_UDF1 == EXTERNAL_RECEIPT_ID_IsEnd
                                 || (!string.IsNullOrEmpty(q.SOD_UDF1) && q.SOD_UDF1.Substring(0, q.SOD_UDF1.Length - 1) == EXTERNAL_RECEIPT_ID)).ToList();

            // Exactly one matching line is required; none or several throw the same error.
            if (result == null || !result.Any() || result.Count > 1)
            {
                throw new BusinessException(C.R("未查询到符合条件的订单明细"));
            }

            var detialData = result.First();

            //获取料品信息缓存
            _cacheOwnerInfo.GetSku(detialData.OWNER_ID, detialData.SKU_ID, false);
            //取码比例
            SerialRatioEditDto ratio = GetCollectionRatio(detialData.OWNER_ID, detialData.SKU_ID, detialData.ORDER_QTY.GetValueOrDefault(), detialData.ORDER_TYPE_SC, "SHIPPING", detialData);
            if (ratio == null)
            {
                return ForceReceivingCodeType.NoCodeRuleSettingsFound.ToString();
            }
            else
            {
                //序列号比较数量
                var serTotalQty = _repo.GetByQuery<shipping_serial_detail_history>(q => q.SHIPPING_ORDER_ID == detialData.SHIPPING_ORDER_ID && q.SKU_ID == detialData.SKU_ID, true, false)
                   .Sum(s => s.PACK_QTY);

                //判断发货数是否达到阈值，达到则返回N反之返回Y
                if (serTotalQty < (detialData.ORDER_QTY.GetValueOrDefault() * ratio.COLLECT_RATIO) / configValue)
                {
                    // Allowed while the collected pack quantity stays below ORDER_QTY ×
                    // COLLECT_RATIO / 100. For example, order 50 at ratio 20 gives a threshold of
                    // 10, so 9 collected is Allowed and 10 is NotAllowed. A missing ORDER_QTY
                    // gives a threshold of 0, so an empty serial history is already NotAllowed.
                    return ForceReceivingCodeType.Allowed.ToString();
                }
                else
                {
                    return ForceReceivingCodeType.NotAllowed.ToString();
                }
            }
        }

        /// <summary>
        /// Pages the receipt list view with the caller's search and maps the rows to query DTOs.
        /// </summary>
        public List<SCM.WMS7.DTO.Query.VReceiptListQueryDTO> GetSoResultList(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters search)
        {
            return WmsAutoMapper.Mapper.Map<List<v_receipt_list>, List<SCM.WMS7.DTO.Query.VReceiptListQueryDTO>>(_repo.GetByPage<v_receipt_list>(search).ToList());
        }

        public List<SCM.WMS7.DTO.Query.ReceiptDetailQueryDTO> SearchReceiptDetailAsync(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters search)
        {
            // Pages receipt_detail rows synchronously and maps them to DTOs.
            return WmsAutoMapper.Mapper.Map<List<receipt_detail>, List<SCM.WMS7.DTO.Query.ReceiptDetailQueryDTO>>(_repo.GetByPage<receipt_detail>(search).ToList());
        }

        /// <summary>
        /// Receiving twin of IsShowVerificationCodeByShipping: whether the verification code may be
        /// shown, from how many serials the receipt line of this SKU has collected against the
        /// receipt collection ratio.
        /// </summary>
        public string IsShowVerificationCodeReceiving(SCM.WMS7.DTO.Api.SonyApiDTO.ReceiptSerialReceivingDto receiptSerialReceivingDto)
        {
            int configValue = 100;
            var data = receiptSerialReceivingDto;
            // Takes the first detail of this receipt and SKU. A null LineId accepts any line;
            // otherwise the line id must match.
            var detail = _repo.GetByQuery<v_receipt_detail_list>(q => q.RECEIPT_ID == data.ReceiptId && q.SKU_ID == data.SkuId, true, true)
                .FirstOrDefault(q => data.LineId == null || q.LINE_ID == data.LineId);
            if (detail == null)
            {
                throw new BusinessException(C.R("未查询到符合条件的订单明细"));
            }
            _cacheOwnerInfo.GetSku(detail.OWNER_ID, detail.SKU_ID, false);
            // The ratio here is based on the expected quantity and the RECEIPT context.
            SerialRatioEditDto ratio = GetCollectionRatio(detail.OWNER_ID, detail.SKU_ID, detail.EXPECTED_QTY.GetValueOrDefault(), detail.RECEIPT_TYPE_SC, "RECEIPT");
            if (ratio == null)
            {
                return ForceReceivingCodeType.NoCodeRuleSettingsFound.ToString();
            }
            // The serial total covers the whole receipt for this SKU, across all of its lines, not
            // just the chosen line.
            var serTotalQty = _repo.GetByQuery<receipt_serial_detail_history>(q => q.RECEIPT_ID == detail.RECEIPT_ID && q.SKU_ID == detail.SKU_ID, true, false)
                .Sum(s => s.PACK_QTY);
            // Same threshold as in shipping: for example, expected 40 at ratio 50 gives 20, so
            // Allowed stays until 20 packs are collected.
            if (serTotalQty < (detail.EXPECTED_QTY.GetValueOrDefault() * ratio.COLLECT_RATIO) / configValue)
            {
                return ForceReceivingCodeType.Allowed.ToString();
            }
            return ForceReceivingCodeType.NotAllowed.ToString();
        }
    }
}
