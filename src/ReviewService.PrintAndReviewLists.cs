/*
 * Builds print data for shipping documents, keeps per-order and per-wave print counters, and lists
 * picked lines for the review step. The print methods turn wave details or a single looked-up
 * order into DTOs carrying order identifiers, waybill numbers, line items, or the printer
 * configured for the order's carrier at a print point. The update methods bump LIST or WAYBILL
 * counters on each order's shipping_print_record, then write a "label:count|label:count" summary
 * onto the wave or order through SplitPrintRecord. The two review queries append escaped SQL
 * conditions to a DBSql template and map the rows to WaveOrderReview.
 */
using AutoMapper;
using Dapper;
using Microsoft.EntityFrameworkCore.Internal;
using MySqlConnector;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.BaseClass.Data.Dto;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.IService.Service.BasicSetting.Owner;
using SCM.WMS7.DTO.Dto.BasicSetting.Owner;
using SCM.WMS7.DTO.DTO.BasicSetting.Owner;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Dto.BasicSetting.OwnerManager;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class ReviewService : BaseService, IReviewService
    {
        /// <summary>
        /// 获取订单快递单打印数据
        /// </summary>
        /// <param name="waveId"></param>
        /// <param name="printPointId"></param>
        /// <returns></returns>
        public List<PrintExpressDTO> GetPrintShipmentList(string waveId, string printPointId)
        {
            // Returns one DTO per wave detail, in the order the query yields them; an unknown or
            // empty wave id gives an empty list.
            List<PrintExpressDTO> list = new List<PrintExpressDTO>();
            List<wave_detail> waveDetailList = _unity.CR(_waveDetailCrud).GetByQuery<wave_detail>(q => q.WAVE_ID == waveId);
            PrintExpressDTO dto = null;
            foreach (wave_detail waveDetail in waveDetailList)
            {
                dto = new PrintExpressDTO();
                //订单信息
                shipping_order order = _unity.CR(_shippingOrderCrud).GetByID(waveDetail.SHIPPING_ORDER_ID);
                dto.SHIPPING_ORDER_ID = order.SHIPPING_ORDER_ID;
                dto.EXTERNAL_ORDER_ID = order.EXTERNAL_ORDER_ID;
                dto.WAYBILL_NO = order.WAYBILL_NO;
                //承运人
                shipping_trade_partner shipTradePartner = _unity.CR(_shippingTradePartnerCrud).GetByID(order.SHIPPING_ORDER_ID);
                if (shipTradePartner != null && !string.IsNullOrEmpty(shipTradePartner.CARRIER_ID))
                {
                    // Printer choice depends on both the print point and the carrier: the first
                    // matching row wins, and with no match PRINTER_NAME keeps its default value.
                    List<print_point_detail> pointList = _unity.CR(_printPointDetailCrud).GetByQuery<print_point_detail>(q => q.PRINT_POINT_ID == printPointId && q.CARRIER_ID == shipTradePartner.CARRIER_ID);
                    if (pointList != null && pointList.Count > 0)
                        dto.PRINTER_NAME = pointList[0].PRINTER_NAME;
                }
                list.Add(dto);
            }

            return list;
        }

        /// <summary>
        /// 获取重打发货单'波次号' 
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="extOrderId"></param>
        /// <param name="wayBillNo">运单号</param>
        /// <param name="waveId"></param>
        /// <param name="waveLineId"></param>
        /// <returns></returns>

        public List<PrintOrderDTO> GetRePrintOrderList(string orderId, string extOrderId, string wayBillNo, string waveId, string waveLineId)
        {
            List<PrintOrderDTO> list = new List<PrintOrderDTO>();
            shipping_order orderModel = null;
            // The three keys are checked in turn, and each non-empty one replaces the previous
            // result, so the waybill number outranks the external id, which outranks the order id.
            // Indexing [0] throws ArgumentOutOfRangeException when a key matches no order.
            if (!string.IsNullOrEmpty(orderId))
            {
                orderModel = _unity.CR(_shippingOrderCrud).GetByQuery<shipping_order>(q => q.SHIPPING_ORDER_ID == orderId)[0];
            }
            if (!string.IsNullOrEmpty(extOrderId))
            {
                orderModel = _unity.CR(_shippingOrderCrud).GetByQuery<shipping_order>(q => q.EXTERNAL_ORDER_ID == extOrderId)[0];
            }
            if (!string.IsNullOrEmpty(wayBillNo))
            {
                orderModel = _unity.CR(_shippingOrderCrud).GetByQuery<shipping_order>(q => q.WAYBILL_NO == wayBillNo)[0];
            }
            if (orderModel != null)
            {
                PrintOrderDTO dto = new PrintOrderDTO();
                dto.SHIPPING_RDER_ID = orderModel.SHIPPING_ORDER_ID;
                dto.EXTERNAL_ORDER_ID = orderModel.EXTERNAL_ORDER_ID;
                // ORDER_DATE is read through .Value, so an order without a date throws
                // InvalidOperationException; the format is year-month-day and a 24-hour
                // hour:minute.
                dto.ORDER_DATE = orderModel.ORDER_DATE.Value.ToString("yyyy-MM-dd HH:mm");
                List<shipping_order_detail> orderDetailList = _unity.CR(_shippingOrderDetailCrud).GetByQuery<shipping_order_detail>(q => q.SHIPPING_ORDER_ID == orderModel.SHIPPING_ORDER_ID);
                List<PrintOrderDetailDTO> orderDetailDTOList = new List<PrintOrderDetailDTO>();
                PrintOrderDetailDTO orderDetailDTO = null;
                // Each order line is copied into a PrintOrderDetailDTO with only SKU id, name and
                // ordered quantity.
                foreach (var orderDetail in orderDetailList)
                {
                    orderDetailDTO = new PrintOrderDetailDTO();
                    orderDetailDTO.SKU_ID = orderDetail.SKU_ID;
                    orderDetailDTO.SKU_NAME = orderDetail.SKU_NAME;
                    orderDetailDTO.ORDER_QTY = orderDetail.ORDER_QTY;
                    orderDetailDTOList.Add(orderDetailDTO);
                }
                dto.orderDetailList = orderDetailDTOList;
                list.Add(dto);
            }
            // The wave part runs independently of the key lookup above, so one call can return the
            // keyed order and then every order of the wave, and the same order can appear twice.
            List<wave_detail> waveList = null;
            if (!string.IsNullOrEmpty(waveId))
            {
                waveList = _unity.CR(_waveDetailCrud).GetByQuery<wave_detail>(q => q.WAVE_ID == waveId);
                // waveLineId only narrows an existing wave query and is ignored when waveId is
                // empty; e.g. waveLineId "3" keeps only details whose LINE_ID equals 3.
                if (!string.IsNullOrEmpty(waveLineId))
                {
                    // decimal.Parse uses the current culture and throws FormatException on a
                    // non-numeric line id.
                    decimal dLineId = decimal.Parse(waveLineId);
                    waveList = waveList.Where(q => q.LINE_ID == dLineId).ToList();
                }
            }
            if (waveList != null)
            {
                PrintOrderDTO orderDto = null;
                foreach (var wave in waveList)
                {
                    orderDto = new PrintOrderDTO();
                    // orderModel is reused here, so after this loop it holds the last wave order
                    // rather than the keyed one.
                    orderModel = _unity.CR(_shippingOrderCrud).GetByID(wave.SHIPPING_ORDER_ID);
                    orderDto.SHIPPING_RDER_ID = orderModel.SHIPPING_ORDER_ID;
                    orderDto.EXTERNAL_ORDER_ID = orderModel.EXTERNAL_ORDER_ID;
                    orderDto.ORDER_DATE = orderModel.ORDER_DATE.Value.ToString("yyyy-MM-dd HH:mm");
                    List<shipping_order_detail> orderDetailList = _unity.CR(_shippingOrderDetailCrud).GetByQuery<shipping_order_detail>(q => q.SHIPPING_ORDER_ID == orderModel.SHIPPING_ORDER_ID);
                    List<PrintOrderDetailDTO> orderDetailDTOList = new List<PrintOrderDetailDTO>();
                    PrintOrderDetailDTO orderDetailDTO = null;
                    foreach (var orderDetail in orderDetailList)
                    {
                        orderDetailDTO = new PrintOrderDetailDTO();
                        orderDetailDTO.SKU_ID = orderDetail.SKU_ID;
                        orderDetailDTO.SKU_NAME = orderDetail.SKU_NAME;
                        orderDetailDTO.ORDER_QTY = orderDetail.ORDER_QTY;
                        orderDetailDTOList.Add(orderDetailDTO);
                    }
                    orderDto.orderDetailList = orderDetailDTOList;
                    list.Add(orderDto);
                }
            }
            return list;
        }

        /// <summary>
        /// Reprint version of GetPrintShipmentList: it selects orders the same way as
        /// GetRePrintOrderList (waybill over external id over order id, then optionally a wave or
        /// wave line) but builds express DTOs with the printer resolved per carrier.
        /// </summary>
        public List<PrintExpressDTO> GetRePrintShipmentList(string orderId, string extOrderId, string wayBillNo, string waveId, string waveLineId, string printPointId)
        {
            List<PrintExpressDTO> list = new List<PrintExpressDTO>();
            shipping_order orderModel = null;
            // Same key precedence and the same [0] rule as GetRePrintOrderList: a key with no
            // match throws instead of being skipped.
            if (!string.IsNullOrEmpty(orderId))
            {
                orderModel = _unity.CR(_shippingOrderCrud).GetByQuery<shipping_order>(q => q.SHIPPING_ORDER_ID == orderId)[0];
            }
            if (!string.IsNullOrEmpty(extOrderId))
            {
                orderModel = _unity.CR(_shippingOrderCrud).GetByQuery<shipping_order>(q => q.EXTERNAL_ORDER_ID == extOrderId)[0];
            }
            if (!string.IsNullOrEmpty(wayBillNo))
            {
                orderModel = _unity.CR(_shippingOrderCrud).GetByQuery<shipping_order>(q => q.WAYBILL_NO == wayBillNo)[0];
            }
            if (orderModel != null)
            {
                PrintExpressDTO dto = new PrintExpressDTO();
                //订单信息
                dto.SHIPPING_ORDER_ID = orderModel.SHIPPING_ORDER_ID;
                dto.EXTERNAL_ORDER_ID = orderModel.EXTERNAL_ORDER_ID;
                dto.WAYBILL_NO = orderModel.WAYBILL_NO;
                //承运人
                shipping_trade_partner shipTradePartner = _unity.CR(_shippingTradePartnerCrud).GetByID(orderModel.SHIPPING_ORDER_ID);
                if (shipTradePartner != null && !string.IsNullOrEmpty(shipTradePartner.CARRIER_ID))
                {
                    // The lambda captures shipTradePartner, so the carrier filter uses the partner
                    // found for this order.
                    List<print_point_detail> pointList = _unity.CR(_printPointDetailCrud).GetByQuery<print_point_detail>(q => q.PRINT_POINT_ID == printPointId && q.CARRIER_ID == shipTradePartner.CARRIER_ID);
                    if (pointList != null && pointList.Count > 0)
                        dto.PRINTER_NAME = pointList[0].PRINTER_NAME;
                }
                list.Add(dto);
            }
            List<wave_detail> waveList = null;
            if (!string.IsNullOrEmpty(waveId))
            {
                waveList = _unity.CR(_waveDetailCrud).GetByQuery<wave_detail>(q => q.WAVE_ID == waveId);
                if (!string.IsNullOrEmpty(waveLineId))
                {
                    // Like GetRePrintOrderList, a non-numeric line id throws, and the line filter
                    // applies only when a wave id is given.
                    decimal dLineId = decimal.Parse(waveLineId);
                    waveList = waveList.Where(q => q.LINE_ID == dLineId).ToList();
                }
            }
            if (waveList != null)
            {
                PrintExpressDTO dto = null;
                foreach (var wave in waveList)
                {
                    dto = new PrintExpressDTO();
                    //订单信息
                    orderModel = _unity.CR(_shippingOrderCrud).GetByID(wave.SHIPPING_ORDER_ID);
                    dto.SHIPPING_ORDER_ID = orderModel.SHIPPING_ORDER_ID;
                    dto.EXTERNAL_ORDER_ID = orderModel.EXTERNAL_ORDER_ID;
                    dto.WAYBILL_NO = orderModel.WAYBILL_NO;
                    //承运人
                    shipping_trade_partner shipTradePartner = _unity.CR(_shippingTradePartnerCrud).GetByID(orderModel.SHIPPING_ORDER_ID);
                    if (shipTradePartner != null && !string.IsNullOrEmpty(shipTradePartner.CARRIER_ID))
                    {
                        List<print_point_detail> pointList = _unity.CR(_printPointDetailCrud).GetByQuery<print_point_detail>(q => q.PRINT_POINT_ID == printPointId && q.CARRIER_ID == shipTradePartner.CARRIER_ID);
                        if (pointList != null && pointList.Count > 0)
                            dto.PRINTER_NAME = pointList[0].PRINTER_NAME;
                    }

                    list.Add(dto);
                }
            }
            return list;
        }

        /// <summary>
        /// For every order in the wave, creates or updates its shipping_print_record, bumps one
        /// counter by printType, rebuilds the readable history, then bumps the wave's
        /// ELECTRONIC_SHEET count once and commits.
        /// </summary>
        public void UpdatePrintRecord(string waveId, string printType)
        {
            List<wave_detail> waveDetailList = _unity.CR(_waveDetailCrud).GetByQuery<wave_detail>(q => q.WAVE_ID == waveId);
            foreach (wave_detail waveDetail in waveDetailList)
            {
                shipping_order order = _unity.CR(_shippingOrderCrud).GetByID(waveDetail.SHIPPING_ORDER_ID);
                // The print record is keyed by the shipping order id, giving one record per order.
                shipping_print_record model = _unity.CR(_shippingPrintRecordCrud).GetByID(waveDetail.SHIPPING_ORDER_ID);
                bool addFlag = false;
                // Only new records are passed to Insert; existing ones are changed in place and no
                // Update call is made on them here.
                if (model == null)
                {
                    addFlag = true;
                    model = new shipping_print_record();
                }
                model.SHIPPING_ORDER_ID = order.SHIPPING_ORDER_ID;
                model.EXTERNAL_ORDER_ID = order.EXTERNAL_ORDER_ID;
                model.WAYBILL_NO = order.WAYBILL_NO;
                // Only "LIST" and "WAYBILL" change a counter; any other printType still rebuilds
                // the history, inserts a missing record and bumps the wave count.
                if (printType == "LIST")
                {
                    // Example: a stored order count of 2 becomes 3, and a new record starts from
                    // GetDecValue of its unset count plus one.
                    model.PRINT_ORDER_COUNT = CommonMethod.GetDecValue(model.PRINT_ORDER_COUNT) + 1;
                }
                if (printType == "WAYBILL")
                {
                    model.PRINT_WAYBILL_COUNT = CommonMethod.GetDecValue(model.PRINT_WAYBILL_COUNT) + 1;
                }
                // The history is rebuilt from both counters each time instead of being appended,
                // so it always shows the current totals.
                string printRecordHistory = string.Empty;
                if (CommonMethod.GetDecValue(model.PRINT_ORDER_COUNT) > 0)
                {
                    printRecordHistory = C.R("ReviewService_000050") + model.PRINT_ORDER_COUNT.ToString() + "次;";
                }
                if (CommonMethod.GetDecValue(model.PRINT_WAYBILL_COUNT) > 0)
                {
                    printRecordHistory = printRecordHistory + C.R("ReviewService_000051") + model.PRINT_WAYBILL_COUNT.ToString() + "次;";
                }
                model.PRINT_RECORD_HISTORY = printRecordHistory;
                AutoFillModelData(model);
                if (addFlag)
                {
                    _unity.CR(_shippingPrintRecordCrud).Insert(model);
                }
            }

            // The wave counter goes up by one per call whatever printType is, and
            // UpdateWavePrintCount commits on its own before the commit below runs.
            UpdateWavePrintCount(waveId, C.R("ELECTRONIC_SHEET"));
            _unity.CR(_unitOfWork).Commit();
        }

        /// <summary>
        /// orderIds is a comma-separated list; e.g. "A,,B," yields the ids A and B because empty
        /// entries are removed.
        /// </summary>
        public void UpdatePrintRecordByOrderId(string orderIds, string printType, bool IsWave = true)
        {
            string waveId = string.Empty;
            List<string> orderList = orderIds.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            foreach (string orderId in orderList)
            {
                // Each id must name an existing order; a null order throws a
                // NullReferenceException at the first field copy.
                shipping_order order = _unity.CR(_shippingOrderCrud).GetByID(orderId);
                shipping_print_record model = _unity.CR(_shippingPrintRecordCrud).GetByID(orderId);
                bool addFlag = false;
                if (model == null)
                {
                    addFlag = true;
                    model = new shipping_print_record();
                }
                model.SHIPPING_ORDER_ID = order.SHIPPING_ORDER_ID;
                model.EXTERNAL_ORDER_ID = order.EXTERNAL_ORDER_ID;
                model.WAYBILL_NO = order.WAYBILL_NO;
                if (printType == "LIST")
                {
                    model.PRINT_ORDER_COUNT = CommonMethod.GetDecValue(model.PRINT_ORDER_COUNT) + 1;
                }
                if (printType == "WAYBILL")
                {
                    model.PRINT_WAYBILL_COUNT = CommonMethod.GetDecValue(model.PRINT_WAYBILL_COUNT) + 1;
                }
                string printRecordHistory = string.Empty;
                if (CommonMethod.GetDecValue(model.PRINT_ORDER_COUNT) > 0)
                {
                    printRecordHistory = C.R("ReviewService_000050") + model.PRINT_ORDER_COUNT.ToString() + "次;";
                }
                if (CommonMethod.GetDecValue(model.PRINT_WAYBILL_COUNT) > 0)
                {
                    printRecordHistory = printRecordHistory + C.R("ReviewService_000051") + model.PRINT_WAYBILL_COUNT.ToString() + "次;";
                }
                model.PRINT_RECORD_HISTORY = printRecordHistory;
                AutoFillModelData(model);

                if (addFlag)
                {
                    _unity.CR(_shippingPrintRecordCrud).Insert(model);
                }
                // Outside a wave, the order's own PRINT_RECORD gets the sum of both counters, e.g.
                // 2 list prints plus 1 waybill print stores 3.
                if (!IsWave)
                {
                    UpdateOrderPrintCount(order, Convert.ToInt32(model.PRINT_ORDER_COUNT + model.PRINT_WAYBILL_COUNT));
                }
                else
                {
                    // In wave mode, only the WAVE_ID of the first order that has one is kept, so
                    // orders from other waves don't touch their waves' counters.
                    if (string.IsNullOrEmpty(waveId))
                    {
                        waveId = order.WAVE_ID;
                    }
                }

            }
            // The wave counter is bumped once per call, not once per order, and only when some
            // order carried a wave id.
            if (IsWave)
            {
                if (!string.IsNullOrEmpty(waveId))
                {
                    UpdateWavePrintCount(waveId, C.R("ELECTRONIC_SHEET"));
                }
            }
            // An empty or comma-only orderIds produces no orders and skips the commit, so nothing
            // is written.
            if (orderList.Count > 0)
            {
                _unity.CR(_unitOfWork).Commit();
            }
        }

        /// <summary>
        /// 更新打印次数
        /// </summary>
        /// <param name="WaveId"></param>
        /// <param name="PrintName"></param>
        private void UpdateWavePrintCount(string WaveId, string PrintName)
        {
            // Reads the wave's current count for PrintName from its PRINT_RECORD, adds one and
            // saves the rebuilt record. A missing wave is ignored.
            int nRecordCount = 0;
            wave waveModel = _repo.GetByID<wave>(WaveId);
            if (waveModel == null)
            {
                return;
            }
            string printRecord = waveModel.PRINT_RECORD;
            if (string.IsNullOrEmpty(printRecord))
            {
                nRecordCount = 1;
            }
            else
            {
                string[] printRecordArray = printRecord.Split('|');
                // Matching uses Contains, so the first segment whose text includes PrintName
                // anywhere is taken, not only an exact label.
                string findLog = printRecordArray.FirstOrDefault(x => x.Contains(PrintName));
                if (findLog == null)
                {
                    nRecordCount = 1;
                }
                else
                {
                    // A matched segment must look like "label:number"; e.g. "X:4" gives 5, while a
                    // segment with no ':' throws IndexOutOfRangeException and a non-numeric count
                    // throws FormatException.
                    string[] findLogArray = findLog.Split(':');
                    nRecordCount = Convert.ToInt32(findLogArray[1]) + 1;
                }
            }
            // SplitPrintRecord receives the original record and the new absolute count, not an
            // increment.
            waveModel.PRINT_RECORD = SplitPrintRecord(printRecord, PrintName, nRecordCount);
            _repo.Update<wave>(waveModel);
            _unity.CR(_unitOfWork).Commit();
        }
        /// <summary>
        /// Sets the order's PRINT_RECORD to an absolute count and hands the order to Update without
        /// committing; UpdatePrintRecordByOrderId commits afterwards.
        /// </summary>
        private void UpdateOrderPrintCount(shipping_order orderModel, int PrintCount)
        {
            orderModel.PRINT_RECORD = SplitPrintRecord(orderModel.PRINT_RECORD, C.R("ELECTRONIC_SHEET"), PrintCount);
            _unity.CR(_shippingPrintRecordCrud).Update<shipping_order>(orderModel);
        }

        /// <summary>
        /// 拼接打印次数日志
        /// </summary>
        /// <param name="printRecord"></param>
        /// <param name="printName"></param>
        /// <param name="RecordCount"></param>
        /// <returns></returns>
        private string SplitPrintRecord(string printRecord, string printName, int RecordCount)
        {
            // Builds a record of "label:count" segments joined by '|'. Matching uses printName
            // itself, while newly added segments are labelled with C.R(printName).
            string strRecord = string.Empty;
            if (string.IsNullOrEmpty(printRecord))
            {
                // Empty record: the result is the single segment C.R(printName) + ":" +
                // RecordCount.
                strRecord = C.R(printName) + ":" + RecordCount.ToString();

            }
            else
            {
                string[] arrRecord = printRecord.Split('|');
                // No segment contains printName: a new segment is appended, e.g. "A:3" becomes
                // "A:3|" + C.R(printName) + ":" + RecordCount.
                if (arrRecord.Where(q => q.Contains(printName)).Count() == 0)
                {
                    strRecord = printRecord + "|" + C.R(printName) + ":" + RecordCount.ToString();
                }
                else
                {
                    List<string> arrNewList = new List<string>();
                    foreach (string strData in arrRecord)
                    {
                        // Every segment containing printName gets the new count, and the text
                        // before its first ':' is kept; e.g. "A:3|B:1" with printName "B" and
                        // count 2 becomes "A:3|B:2".
                        if (strData.Contains(printName))
                        {
                            string strNewRecord = strData.Split(':')[0] + ":" + RecordCount.ToString();
                            arrNewList.Add(strNewRecord);
                        }
                        else
                        {
                            arrNewList.Add(strData);
                        }
                    }
                    strRecord = string.Join("|", arrNewList);
                }
            }
            return strRecord;
        }

        /// <summary>
        /// 复核时获取已经拣货的数据列表
        /// </summary>
        /// <param name="id">拣货的订单id</param>
        public List<WaveOrderReview> GetWaveReviewList(List<string> id)
        {
            // Without ids, no extra condition is added and the GET_WAVEREVIEW template runs with
            // an empty fragment.
            string sqlwhere = string.Empty;
            if (id != null && id.Count() > 0)
            {
                //拼接分单单号
                string shippingOrderids = string.Join("','", id.Select(EscapeSqlValue).ToArray());
                sqlwhere += "  AND pick.SHIPPING_ORDER_ID IN ('" + shippingOrderids + "')";
            }

            // The condition fragment is passed as the only entry of the array DBSql fills into the
            // template chosen by key and database.
            string sql = DBSql.GetWaveReviewSql("GET_WAVEREVIEW", this._punitOfWork.DataContext.Database, new string[] { sqlwhere });
            var completedWaveOrderReview = CommonMethod.GetDataObjectList<WaveOrderReview>(_punitOfWork.DataContext, sql);

            return completedWaveOrderReview;

        }


        /// <summary>
        /// 复核时，已经拣货数据中，没有扫描的数据列表
        /// </summary>
        /// <param name="id">拣货的订单id</param>
        public List<WaveOrderReview> GetWaveNotReviewList(List<string> id, string ownerid = "", string skuBarCode = "")
        {
            // Same order-id condition as GetWaveReviewList, plus an optional SKU condition built
            // from a scanned barcode.
            string sqlwhere = string.Empty;
            if (id != null && id.Count() > 0)
            {
                //拼接分单单号
                string shippingOrderids = string.Join("','", id.Select(EscapeSqlValue).ToArray());
                sqlwhere += "  AND pick.SHIPPING_ORDER_ID IN ('" + shippingOrderids + "')";
            }
            string skuOddList = string.Empty;
            // The SKU filter applies only when both ownerid and skuBarCode are non-empty; if
            // either is missing, no SKU condition is added.
            if (!string.IsNullOrEmpty(ownerid) && !string.IsNullOrEmpty(skuBarCode))
            {
                // Resolves the scanned code to a SKU id within the owner by checking SKU_ID and
                // the ten B_UDF fields of sku_barcode; when several SKUs match, FirstOrDefault
                // takes whichever the query returns first.
                skuOddList = _unity.CR(_skuBarcodeCrud)
                   .GetByQuery<sku_barcode>(q => q.OWNER_ID == ownerid && (q.SKU_ID == skuBarCode || q.B_UDF1 == skuBarCode
                   || q.B_UDF2 == skuBarCode || q.B_UDF3 == skuBarCode || q.B_UDF4 == skuBarCode || q.B_UDF5 == skuBarCode
                   || q.B_UDF6 == skuBarCode || q.B_UDF7 == skuBarCode || q.B_UDF8 == skuBarCode || q.B_UDF9 == skuBarCode
                   || q.B_UDF10 == skuBarCode)).Select(s => s.SKU_ID).Distinct().FirstOrDefault();
                // Fallback: the code is accepted as a plain SKU id when the owner has a sku row
                // with that id.
                if (string.IsNullOrEmpty(skuOddList))
                {
                    var model = _unity.CR(_skuCrud).GetByQuery<sku>(
                        q => q.OWNER_ID == ownerid && q.SKU_ID == skuBarCode).FirstOrDefault();
                    if (model != null)
                    {
                        skuOddList = model.SKU_ID;
                    }
                }
                // When no SKU is resolved, the raw scanned code is still used as the SKU_ID
                // condition.
                if (!string.IsNullOrEmpty(skuOddList))
                {
                    sqlwhere += "  AND pick.SKU_ID ='" + EscapeSqlValue(skuOddList) + "'";
                }
                else
                {
                    sqlwhere += "  AND pick.SKU_ID ='" + EscapeSqlValue(skuBarCode) + "'";
                }
            }

            string sql = DBSql.GetWaveReviewSql("GET_WAVENOREVIEW", this._punitOfWork.DataContext.Database, new string[] { sqlwhere });

            var completedWaveOrderReview = CommonMethod.GetDataObjectList<WaveOrderReview>(this._punitOfWork.DataContext, sql);

            return completedWaveOrderReview;
        }

        /// <summary>
        /// Prepares a value for a single-quoted SQL literal by doubling backslashes and single
        /// quotes; e.g. O'B\x becomes O''B\\x. A null value is returned as null.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value == null ? value : value.Replace("\\", "\\\\").Replace("'", "''");
        }

    }
}
