/*
 * Handles Sony CTO replenishment scanning on RF, a CTO case lookup, and the pairing ("collision")
 * of an EDI receipt with a manual receipt. Both scan entry points load the shipping order into
 * shared instance fields (_orderId, _skuId, _caseId, _order, _ownerId, _printDetails, _scanQty,
 * _serialQuery) and then call check and processing helpers that read those fields rather than
 * parameters, so the fields must be set in the order the entry points set them. The scan quantity
 * is spread over the order's do_print_detail rows that still have unscanned quantity, inside a
 * database transaction that is rolled back, with the EF context reset, on any failure.
 * BuildReplenishmentScanResultDTO then re-reads the print details to report whether the order, the
 * case and the SKU are fully scanned. The collision copies EDI receipt data onto the manual
 * receipt, gives the EDI receipt status 150 and books a transfer of the manual receipt's received
 * stock.
 */
using Dapper;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.JsonEx.Validation;
using Quantum.FrameWorkCore.Tools;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.FormHelper;
using Quantum.Framework;
using SCM.Contract.Configration.IService;
using SCM.Contract.ConvertValue;
using SCM.RoleManage.DTO;
using SCM.Contract.RoleManage.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Customization.Sony;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.EventParams;
using SCM.WMS7.DTO.EventParams.Audit;
using SCM.WMS7.DTO.EventParams.Standard;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.SeachResultDTO;
using SCM.WMS7.Model.ContainerDevice.Model.DACHUAN;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.HandheldTerminal.Query;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.ReceiptFromFile;
using SCM.WMS7.Service.ReceiptFromFile.Extenso;
using SCM.WMS7.Service.ReportPrintManager;
using SCM.WMS7.Service.StandardDataMaintenance;
using SCM.WMS7.Service.WMS.Report;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using WmsAutoMapper;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SonyService : BaseService, ISonyService, ICustomizedImport
    {
        #region 补扫
        /// <summary>
        /// CTO出库订单补扫
        /// </summary>
        /// <param name="orderId">订单Id</param>
        /// <param name="skuId">sku</param>
        /// <param name="caseId">caseid</param>
        /// <param name="scanShippedQtyStr">补扫数量</param>
        /// <returns></returns>
        public ReplenishmentScanResultDTO CTOSkuReplenishmentScan(string orderId, string skuId, string caseId, string scanShippedQtyStr)
        {
            // The outer try covers the validation steps as well as the transaction, so any
            // failure, including a rejected status or quantity, is written to the operation error
            // log with the RF device type before being rethrown with the same message.
            try
            {
                // The helpers called below read these fields, not the method's arguments, so they
                // must be assigned before CheckOrderExist and the later checks run.
                _skuId = skuId;
                _orderId = orderId;
                _caseId = caseId;
                _order = _repo.GetByID<shipping_order>(_orderId);

                //判断订单否存在，并且不能为取消状态
                CheckOrderExist();
                //扫描拣货校验
                CheckOrderStatus(OrderStatus.Picked, OrderStatus.PartShipped, OrderStatus.Shipped);
                // Assigned only after the existence and status checks, because _order is
                // dereferenced here.
                _ownerId = _order.SKU_OWNER_ID;

                GetPrintDetail();
                //校验打印标签明细是否已补打
                CheckPrindDetail();

                //补扫数量
                _scanQty = ScanShippedQtyAnalysis(scanShippedQtyStr);
                //补扫数量
                CheckScanQty();
                // The print row changes are saved by _unitofWork.Commit(true) inside this
                // transaction, so both the EF save and tran.Commit must succeed for the scan to
                // persist.
                using (var tran = (_unitofWork.DataContext as scmwmsContext).Database.BeginTransaction())
                {
                    try
                    {
                        // Only rows with unscanned quantity are visited, in the order
                        // _printDetails holds them; ToList fixes the set before SCAN_QTY is
                        // changed inside the loop.
                        foreach (var print in _printDetails.Where(n => n.QTY > n.SCAN_QTY).ToList())
                        {
                            // The ?? applies to the whole difference QTY - SCAN_QTY, giving this
                            // row's unscanned remainder.
                            decimal declareNum = print.QTY - print.SCAN_QTY ?? 0;

                            // When the remainder exceeds what is left to place, all of it goes to
                            // this row: a remainder of 5 with _scanQty 3 raises SCAN_QTY by 3,
                            // sets _scanQty to 0 and the loop stops.
                            if (declareNum > _scanQty)
                            {
                                print.SCAN_QTY += _scanQty;
                                _scanQty = 0;
                            }
                            else
                            {
                                // Otherwise the row is filled up to QTY and _scanQty is recomputed
                                // from itself and the remainder through GetDecReduce, so the next
                                // row receives what is left.
                                print.SCAN_QTY = print.SCAN_QTY + declareNum;
                                _scanQty = Convert.ToInt32(CommonMethod.GetDecReduce(new decimal?[] { _scanQty, declareNum }));
                            }
                            // Stopping here leaves later rows untouched; if every row fills before
                            // _scanQty reaches zero, the loop simply ends.
                            if (_scanQty == 0)
                                break;
                        }
                        _unitofWork.Commit(true);//修改打印标签数据
                        tran.Commit();
                        return BuildReplenishmentScanResultDTO();
                    }
                    catch (Exception ex)
                    {
                        // Reset clears the tracked EF changes so the failed SCAN_QTY edits are not
                        // saved by a later commit on the same unit of work.
                        _unitofWork.Reset(); //清除ef上下文
                        tran.Rollback();
                        throw new BusinessException(ex.Message ?? "");
                    }
                }
            }
            catch (Exception ex)
            {
                // This is the message of the BusinessException built in the inner catch, i.e. the
                // original error text, which is logged and then reused.
                string errorMsg = ex.Message;
                //记录错误日志
                CommonMethod.OrderOperationErrorLog(new operation_error_log()
                {
                    OPEARTION_MODULE = "CTO业务RF补扫序列号",
                    OPEARTION_FUNCTION = "RF补扫序列号",
                    OPEARTION_INTERFACE_NAME = "CTOSkuReplenishmentScan",
                    OPERATION_DEVICE_TYPE = EnumOperationDeviceType.RF.ToString(),
                    OPERATION_ERROR_CONTENT = errorMsg,
                    OPERATION_NAME = "出库订单".R(),
                    OPERATION_TYPE = "SHIPPING_ORDER",
                    ORDER_ID = orderId,
                }, _unity, _unitofWork, _whModel.WH_GID, true);
                throw new BusinessException(errorMsg);

            }
        }

        /// <summary>
        /// Serial form of CTOSkuReplenishmentScan: the scanned serials count as the scan quantity and
        /// are recorded as shipped serials of the order's pick of this SKU (and SKU property).
        /// </summary>
        public ReplenishmentScanResultDTO CTOSerialSkuReplenishmentScan(string orderId, string skuId, SCM.WMS7.DTO.Query.LotAttributeDTO skuLot, string caseId, string scanSerialNo)
        {
            _skuId = skuId;
            _orderId = orderId;
            _caseId = caseId;
            _order = _repo.GetByID<shipping_order>(_orderId);
            CheckOrderExist();
            CheckOrderStatus(OrderStatus.Picked, OrderStatus.PartShipped, OrderStatus.Shipped);
            _ownerId = _order.SKU_OWNER_ID;
            GetPrintDetail();
            CheckPrindDetail();
            // The scanned barcode is resolved into serial numbers for this owner and SKU; their
            // count, not a typed quantity, becomes _scanQty.
            _serialQuery = _unity.Resolve<SCM.WMS7.Service.IService.IBaseInfoService>().GetSerialByBarcode(_ownerId, _skuId, scanSerialNo);
            // Runs before anything is written, so a serial already recorded for this order or its
            // wave rejects the whole scan.
            CheckShippedSerial();
            _scanQty = Convert.ToInt32(_serialQuery.SERIAL_NO_COUNT);
            CheckScanQty();
            var skuProperty = skuLot?.SKU_PROPERTY;
            // An empty or missing SKU_PROPERTY matches any pick row of the SKU; with several
            // matches only the first is used as the template for the serial history rows.
            var pickDetail = _repo.GetQueryableByQuery<v_shipping_pick_list>(n => n.SHIPPING_ORDER_ID == _orderId && n.SKU_ID == _skuId
                && (string.IsNullOrEmpty(skuProperty) || n.SKU_PROPERTY == skuProperty), true).FirstOrDefault();
            if (pickDetail == null)
            {
                throw new BusinessException(("订单" + _orderId + ",货品[" + _skuId + "]未找到拣货明细").R());
            }
            // Unlike the quantity scan, failures here are not written to the operation error log;
            // they are only rolled back and rethrown as BusinessException.
            using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    ReplenishmentScanProcessSerial(pickDetail, scanSerialNo);
                    tran.Commit();
                    return BuildReplenishmentScanResultDTO();
                }
                catch (Exception ex)
                {
                    _unitofWork.Reset();
                    tran.Rollback();
                    throw new BusinessException(ex.Message ?? "");
                }
            }
        }

        /// <summary>
        /// 检查当前序列号是否出库
        /// </summary>
        private void CheckShippedSerial()
        {
            List<string> SerialNOHistory = new List<string>();
            List<string> _analyzeSerials = _serialQuery.SERIAL_NO_LIST;

            //如果当前SO没有波次号,则按当前SO检索已经填充过的序列号,否则按当前SO所在波次所有SO检索已经填充过的序列号
            if (string.IsNullOrWhiteSpace(_order.WAVE_ID))
            {
                SerialNOHistory = _repo.GetQueryableByQuery<shipping_serial_detail_history>(n => n.SHIPPING_ORDER_ID == _orderId && _analyzeSerials.Contains(n.SERIAL_NO) && n.SKU_ID == _skuId).Select(p => p.SERIAL_NO).ToList();
            }
            else
            {
                var shippingOrderIds = _repo.GetQueryableByQuery<shipping_order>(n => n.WAVE_ID == _order.WAVE_ID).Select(p => p.SHIPPING_ORDER_ID).ToList();

                // Both branches also filter by SKU, so the same serial under a different SKU is
                // not counted as a repeat.
                SerialNOHistory = _repo.GetQueryableByQuery<shipping_serial_detail_history>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID) && _analyzeSerials.Contains(n.SERIAL_NO) && n.SKU_ID == _skuId).Select(p => p.SERIAL_NO).ToList();
            }

            // All repeated serials are listed together in one message, joined with commas.
            if (SerialNOHistory.Any())
                throw new BusinessException(("序列号" + string.Join(",", SerialNOHistory) + ",重复扫描").R());
        }


        /// <summary>
        /// 补扫序列号-处理逻辑
        /// </summary>
        /// <param name="pickDetail"></param>
        private void ReplenishmentScanProcessSerial(v_shipping_pick_list pickDetail, string serialNo)
        {
            // The SKU rule is looked up with _ownerId and _caseId as its key; its SERIAL_RULE_ID
            // decides below whether the GS1 fields are filled.
            var outSkuRule = _repo.GetByID<sku_rule>(_ownerId, _caseId);
            string _whId = CommonMethod.GetWhGid(_unity);
            List<shipping_serial_detail_history> shippingSerialDetailHistory = new List<shipping_serial_detail_history>();
            decimal currentAssignScanNumber = 0;
            // One timestamp and one user are shared by every history row written in this call.
            var date = System.DateTime.Now;
            DTO_LOGIN_USER_INFO loginUser = UserContext.GetLoginUser();
            foreach (var print in _printDetails.Where(n => n.QTY > n.SCAN_QTY).ToList())
            {
                decimal declareNum = print.QTY - print.SCAN_QTY ?? 0;
                // Each row gets the smaller of its remainder and what is left to place, e.g. a
                // remainder of 4 with _scanQty 3 assigns 3.
                currentAssignScanNumber = declareNum > _scanQty ? _scanQty : declareNum;
                _scanQty = Convert.ToInt32(CommonMethod.GetDecReduce(new decimal?[] { _scanQty, currentAssignScanNumber }));
                print.SCAN_QTY = print.SCAN_QTY + currentAssignScanNumber;
                // Takes that many serials from the front of SerialList and removes each at the end
                // of its iteration, so with 5 serials and remainders 2 and 4 the first row uses
                // serials 1–2 and the second row starts at serial 3; ToList lets the list be
                // changed inside the loop.
                foreach (SerialEntity serial in _serialQuery.SerialList.Take(Convert.ToInt32(currentAssignScanNumber)).ToList())
                {
                    shipping_serial_detail_history item = new shipping_serial_detail_history();
                    Mapper.Map<v_shipping_pick_list, shipping_serial_detail_history>(pickDetail, item);
                    // When IsAllZero is set, a fresh GUID becomes the stored serial and the
                    // scanned serial is kept in FROM_SERIAL_NO; otherwise SERIAL_NO holds the
                    // individual serial and FROM_SERIAL_NO the whole scanned barcode string.
                    if (_serialQuery.IsAllZero)
                    {
                        item.SERIAL_NO = CommonMethod.GenerateGUID();
                        item.FROM_SERIAL_NO = serial.SERIAL_NO;
                        item.SSHD_UDF6 = "全0序列号";
                    }
                    else
                    {
                        item.FROM_SERIAL_NO = serialNo;
                    }
                    item.IS_EDI_SYNC_FLG = "N";
                    if (!_serialQuery.IsAllZero)
                        item.SERIAL_NO = serial.SERIAL_NO;
                    item.SKU_ID = _skuId;
                    item.SKU_NAME = string.Empty;
                    item.CASE_ID = _caseId;
                    item.IS_EDI_SYNC_FLG = "N";
                    item.PACK_QTY = serial.PACK_QTY;
                    item.EXTERNAL_LOT = serial.EXTERNAL_LOT;
                    item.EXPIRE_DATE = serial.EXPIRE_DATE;
                    item.CARTON_NUMBER = serial.CARTON_NO;
                    item.WH_ID = _whId;
                    item.SHIPPING_ORDER_ID = _orderId;
                    item.SERIAL_GUID = CommonMethod.GenerateGUID(); //第一次就给新的guid
                    item.SDH_GUID = pickDetail.PACK_ID; //交接GUID 第一次就给拣货的guid
                    item.SHIPPING_SERIAL_STATUS = ShippingOrderSerialStatus.Shipped;
                    // Copied after SERIAL_NO is set, so in the IsAllZero case it holds the
                    // generated GUID.
                    item.ORIGINAL_SERIAL_NO = item.SERIAL_NO;
                    // Under the GS1 rule the row is also marked in SSHD_UDF3 and the serial's pack
                    // quantity is kept as text in SSHD_UDF2.
                    if (outSkuRule.SERIAL_RULE_ID == "GS1")
                    {
                        item.SSHD_UDF3 = "GS1";
                        item.SSHD_UDF2 = serial.PACK_QTY.ToString();
                        item.EXTERNAL_LOT = serial.EXTERNAL_LOT;
                    }
                    item.CREATED_DATE = date;
                    item.CREATED_BY = loginUser.UserID;
                    item.UPDATED_DATE = date;
                    item.UPDATED_BY = loginUser.UserID;
                    shippingSerialDetailHistory.Add(item);
                    _serialQuery.SerialList.Remove(serial);
                }

                if (_scanQty == 0)
                    break;
            }

            // History rows are inserted in one batch; the following Commit(true) saves the
            // SCAN_QTY changes on the print rows, both inside the transaction opened by the
            // caller.
            if (shippingSerialDetailHistory.Any())
                _repo.BatchInsert(shippingSerialDetailHistory.ToArray());
            _unitofWork.Commit(true);//修改打印标签数据
        }

        /// <summary>
        /// 构造扫描返回对象
        /// </summary>
        /// <returns></returns>
        private ReplenishmentScanResultDTO BuildReplenishmentScanResultDTO()
        {
            // Print rows are read again by external order id, so the flags cover every print row
            // of the external order and reflect the values just saved, not only _printDetails.
            var pritDetails = _repo.GetByQuery<do_print_detail>(n => n.EXTERNAL_ORDER_ID == _order.EXTERNAL_ORDER_ID);
            return new ReplenishmentScanResultDTO()
            {
                SHIPPING_ORDER_ID = _order.SHIPPING_ORDER_ID,
                EXTERNAL_ORDER_ID = _order.EXTERNAL_ORDER_ID,
                ORDER_SCAN_IS_FINISHED = !pritDetails.Any(n => n.QTY > n.SCAN_QTY),
                CASE_SCAN_IS_FINISHED = !pritDetails.Any(n => n.DETAIL_UDF11 == _caseId && n.QTY > n.SCAN_QTY),
                SKU_SCAN_IS_FINISHED = !pritDetails.Any(n => n.DETAIL_UDF11 == _caseId && n.SKU_ID == _skuId && n.QTY > n.SCAN_QTY),
            };
        }


        #endregion

        /// <summary>
        /// Sony全0补扫查询t9数据
        /// </summary>
        /// <param name="ctoCaseNo"></param>
        /// <returns></returns>
        public List<SonyCTODataQuery> SearchCTODatas(string ctoCaseNo)
        {
            if (string.IsNullOrEmpty(ctoCaseNo))
            {
                throw new BusinessException("CTO箱号不能为空".R());
            }

            // Single quotes in the case number are doubled, the SQL form of a quote inside a
            // string literal, before it is placed into the SONY_CTO_SEARCH template with
            // string.Format.
            return _repo.SqlQuery<SonyCTODataQuery>(string.Format(Common.SonySql.SONY_CTO_SEARCH, ctoCaseNo.Replace("'", "''")), null);
        }


        /// <summary>
        /// 两个相同物料不同创建方式的订单进行碰撞
        /// </summary>
        /// <param name="id">页面上的选中ID "RECEIPT_ID1,RECEIPT_ID2"</param>
        /// <param name="wh">仓库信息</param>
        public void ReceiptUpdateCollision(string id, WHConfigQueryDTO wh)
        {
            // Empty entries are dropped, so "A,,B" or "A,B," still counts as two ids.
            List<string> ids = id.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            if (ids.Count != 2)
            {
                throw new BusinessException("只能选择两条记录进行碰撞".R());
            }
            // If the same id is given twice only one receipt comes back, so one of the two lookups
            // below is null and the pair is rejected.
            List<receipt> rs = _repo.GetByQuery<receipt>(x => ids.Contains(x.RECEIPT_ID)).ToList();
            var edimodel = rs.Where(x => x.RECEIPT_FROM_SC == "FromEdi").FirstOrDefault(); //EDI订单
            var fromManualmodel = rs.Where(x => x.RECEIPT_FROM_SC == "FromManual").FirstOrDefault();  //手持或者门户订单

            if (edimodel == null || fromManualmodel == null)
            {
                throw new BusinessException("所选择订单的创建方式不满足要求".R());
            }

            if (edimodel.RECEIPT_TYPE_SC == fromManualmodel.RECEIPT_TYPE_SC)
            {
                throw new BusinessException("所选择的订单不能为同一订单类型".R());
            }


            // The EDI receipt must be in status 10 and the manual receipt in status 40; any other
            // pairing is refused before anything is changed.
            if (edimodel.RECEIPT_STATUS_SC != 10 || fromManualmodel.RECEIPT_STATUS_SC != 40)
            {
                throw new BusinessException("订单创建方式和订单状态不符".R());
            }

            try
            {
                //修改两个订单的数据
                //1.修改UDF数据,将EDI的UDF数据设置到门户订单上去
                List<receipt_udf> udfs = _repo.GetByQuery<receipt_udf>(x => ids.Contains(x.RECEIPT_ID)).ToList();
                receipt_udf ediUdf = udfs.Where(x => x.RECEIPT_ID == edimodel.RECEIPT_ID).FirstOrDefault();
                receipt_udf fromManualUdf = udfs.Where(x => x.RECEIPT_ID == fromManualmodel.RECEIPT_ID).FirstOrDefault();

                //门户供应商客户信息字段赋值
                var receipt_trade_partner_edi = _repo.GetByID<receipt_trade_partner>(edimodel.RECEIPT_ID);
                var receipt_trade_partner_fromManual = _repo.GetByID<receipt_trade_partner>(fromManualmodel.RECEIPT_ID);
                // The manual receipt takes the EDI receipt's customer and vendor; its other trade
                // partner fields keep their values.
                receipt_trade_partner_fromManual.CUSTOMER_NAME = receipt_trade_partner_edi.CUSTOMER_NAME;
                receipt_trade_partner_fromManual.CUSTOMER_ID = receipt_trade_partner_edi.CUSTOMER_ID;
                receipt_trade_partner_fromManual.VENDOR_ID = receipt_trade_partner_edi.VENDOR_ID;
                receipt_trade_partner_fromManual.VENDOR_NAME = receipt_trade_partner_edi.VENDOR_NAME;
                //门户到货日期字段赋值
                var receipt_arrival_edi = _repo.GetByID<receipt_arrival>(edimodel.RECEIPT_ID);
                var receipt_arrival_fromManual = _repo.GetByID<receipt_arrival>(fromManualmodel.RECEIPT_ID);
                receipt_arrival_fromManual.EXPECTED_ARRIVAL_DATE = receipt_arrival_edi.EXPECTED_ARRIVAL_DATE;
                receipt_arrival_fromManual.ACTUAL_ARRIVAL_DATE = receipt_arrival_edi.ACTUAL_ARRIVAL_DATE;
                receipt_arrival_fromManual.ARRIVAL_CONFIRM_DATE = receipt_arrival_edi.ARRIVAL_CONFIRM_DATE;
                // The manual receipt takes over the EDI order type, external references and PO
                // number, so it now stands for the EDI order.
                fromManualmodel.RECEIPT_TYPE_SC = edimodel.RECEIPT_TYPE_SC;
                fromManualmodel.EXTERNAL_RECEIPT_ID = edimodel.EXTERNAL_RECEIPT_ID;
                fromManualmodel.EXTERNAL_RECEIPT_ID2 = edimodel.EXTERNAL_RECEIPT_ID2;
                fromManualmodel.PO_ID = edimodel.PO_ID; //写入PO单号

                //edi订单修改订单状态为线边废弃
                edimodel.RECEIPT_STATUS_SC = 150;

                //门户订单UDF数据和EDI订单UDF一致 特别注意：图号R_UDF12不要赋值过去
                fromManualUdf.R_UDF3 = ediUdf.R_UDF3;
                fromManualUdf.R_UDF4 = ediUdf.R_UDF4;
                fromManualUdf.R_UDF5 = ediUdf.R_UDF5;

                // The transfer is built for the manual receipt's id and owner, carrying the EDI
                // external receipt id.
                WebApiResult resultMessage = CreatTransfer(fromManualmodel.RECEIPT_ID, fromManualmodel.OWNER_ID, wh, edimodel.EXTERNAL_RECEIPT_ID);
                if (resultMessage.EXEC_RESULT != "Y")
                {
                    throw new BusinessException("碰撞失败：".R() + resultMessage.ERROR_MSG);
                }
            }
            catch (Exception ex)
            {
                // Every failure, including a rejected transfer, is rethrown as a BusinessException
                // carrying only the message.
                throw new BusinessException(ex.Message);
            }
        }

        /// <summary>
        /// The collision's transfer: the stock the manual receipt received (per SKU, its received
        /// quantity) is transferred and confirmed with LOT_ATTR01 set to the EDI order's external
        /// receipt id, through SaveSonyInvTransferOrder.
        /// </summary>
        private WebApiResult CreatTransfer(string receiptId, string ownerId, WHConfigQueryDTO wh, string externalReceiptId)
        {
            // Receipt lines with RECEIVED_QTY above 0 are grouped by SKU and pack: two lines of
            // the same SKU and pack received as 6 and 4 become one transfer line of 10. TR_UDF1
            // and TR_UDF2 record the manual receipt id and the EDI external receipt id.
            var transfer = new SCM.WMS7.DTO.Edit.InvTransferEditDTO
            {
                OWNER_ID = ownerId,
                WH_ID = wh.WH_GID,
                ORDER_FROM_SC = "FromManual",
                TR_UDF1 = receiptId,
                TR_UDF2 = externalReceiptId,
                InvTransferDetails = _repo.GetByQuery<receipt_detail>(x => x.RECEIPT_ID == receiptId && x.RECEIVED_QTY > 0)
                    .GroupBy(x => new { x.SKU_ID, x.PACK_ID })
                    .Select(g => new SCM.WMS7.DTO.Edit.InvTransferDetailEditDTO
                    {
                        OWNER_ID = ownerId,
                        WH_ID = wh.WH_GID,
                        SKU_ID = g.Key.SKU_ID,
                        PACK_ID = g.Key.PACK_ID,
                        TRANSFER_QTY = g.Sum(x => x.RECEIVED_QTY)
                    }).ToList()
            };
            // The result is returned unchanged so ReceiptUpdateCollision can check EXEC_RESULT
            // against "Y".
            return SaveSonyInvTransferOrder(transfer, _unity, externalReceiptId, "Y");
        }

    }
}
