/*
 * Turns open shipping orders into cross-dock receipts, receives them into stock, and can then
 * allocate and pick that stock back against the same orders. SetOneKeyReceivingParam must run
 * first, because it loads the orders, order lines, existing receipts, receipt lines and owner
 * settings into the shared fields that every later step reads. OneKeyReceivingByOrderIds makes two
 * passes. The first validates each order and builds a receipt DTO in memory through BuildReceipt.
 * The second saves or reuses each receipt, records arrival, receives every line and, in picked
 * mode, allocates and picks per line before committing. A failure in either pass becomes a
 * SyncResult with IS_OK "N" plus an error log row, and the loop goes on to the next order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Quantum.Framework;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Repository;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.ApplicationService;
using System.Reflection;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.JsonEx;
using SCM.WMS7.DTO.Other.Message;
using SCM.WMS7.Service.Common;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common.Processor.Inbound;
using Quantum.FrameWorkCore.EFEx;
using Nest;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SonyService : BaseService, ISonyService, ICustomizedImport
    {
        #region 1.2 一键入库
        /// <summary>
        /// 检查保存客户信息
        /// </summary>
        /// <param name="datas"></param>
        private void CheckSaveCustomer(List<ShippingOrderEditDTO> datas)
        {
            // Each distinct CUSTOMER_ID maps to the name on its first row, so rows C1/"A" and
            // C1/"B" give C1 → "A".
            var groups = datas.GroupBy(g => g.CUSTOMER_ID).ToDictionary(k => k.Key, v => v.First().CUSTOMER_NAME);
            var addCustomers = new List<customer>();
            var customerIds = groups.Keys.ToList();
            // One query fetches only the customers that already exist among the requested ids.
            var customers = _repo.GetByQuery<customer>(q => customerIds.Contains(q.CUSTOMER_ID)).ToList();
            var nowCustomerIds = customers.Select(s => s.CUSTOMER_ID).ToList();
            // These are the ids with no customer row yet; if datas is empty or every id already
            // exists, nothing is inserted and nothing is committed.
            var notCustomerIds = customerIds.Where(w => !nowCustomerIds.Contains(w)).ToList();
            if (notCustomerIds.Any())
                addCustomers.AddRange(notCustomerIds.Select(s => new customer { CUSTOMER_ID = s, CUSTOMER_NAME = groups[s], IS_ACTIVE = "Y", DOMAIN_NAME = "PUBLIC" }));
            if (addCustomers.Any())
            {
                LogEx.LogInfo($"客户数据:{addCustomers.JsonSerializer(false)}");
                _repo.BatchInsert(addCustomers.ToArray());
                // The insert is committed right away, on its own and apart from any later receipt
                // work.
                _unitofWork.Commit();
            }
        }

        /// <summary>
        /// Must run before OneKeyReceivingByOrderIds, which reads every field set here; ids that
        /// match no shipping order produce no result at all.
        /// </summary>
        public void SetOneKeyReceivingParam(List<string> orderIds, bool isPicked = false)
        {
            // The per-run state is cleared first so that nothing from an earlier call can leak
            // into this run.
            _orders = null;
            _orderDetails = null;
            _vorder = null;
            _currentOrderDetails = null;
            _receipts = null;
            _receipt = null;
            _isPicked = isPicked;
            _orderIds = orderIds;
            _orders = _repo.GetByQuery<v_shipping_list>(n => orderIds.Contains(n.SHIPPING_ORDER_ID)).ToList();
            // All order lines for all requested orders are loaded at once; the processing loops
            // later filter them per order.
            _orderDetails = _repo.GetByQuery<v_shipping_detail_list>(n => orderIds.Contains(n.SHIPPING_ORDER_ID)).ToList();
            _receipts = _repo.GetByQuery<receipt>(n => orderIds.Contains(n.EXTERNAL_RECEIPT_ID2)).ToList(); //取入库单需要匹配明细，查询视图需要筛选的出库单号，这里用一个字段标识出库单号
            var receiptIds = _receipts.Select(n => n.RECEIPT_ID).ToList();
            // Only lines of receipts already linked to the requested orders are loaded; the second
            // pass reuses them for existing receipts.
            _receiptDetails = _repo.GetByQuery<v_receipt_detail_list>(n => receiptIds.Contains(n.RECEIPT_ID)).ToList();

            // SetOwnerRpSetting filters by _ownerIds, so this assignment has to come before that
            // call.
            _ownerIds = _orders.Select(n => n.SKU_OWNER_ID).Distinct().ToList();
            SetOwnerRpSetting();
        }

        /// <summary>
        /// 出库单一键入库
        /// </summary>
        /// <returns></returns>
        public List<SyncResult> OneKeyReceivingByOrderIds()
        {
            List<SyncResult> syncResults = new List<SyncResult>();
            // BuildReceipt appends to this list, so it is reset here so that each run starts
            // empty.
            _receiptEditDtoList = new List<ReceiptEditDTO>();
            // First pass: this pass only validates orders and builds DTOs, and saves nothing.
            foreach (var item in _orders)
            {
                var shippingOrderId = string.Empty;
                _vorder = item;
                shippingOrderId = _vorder.SHIPPING_ORDER_ID;
                // BuildReceipt reads _vorder and _currentOrderDetails, so both are set before the
                // call.
                _currentOrderDetails = _orderDetails.Where(n => shippingOrderId == n.SHIPPING_ORDER_ID).ToList();
                _receipt = _receipts.FirstOrDefault(n => n.EXTERNAL_RECEIPT_ID2 == shippingOrderId); //取入库单需要匹配明细，查询视图需要筛选的出库单号，这里用一个字段标识出库单号
                try
                {
                    // When a check throws, no DTO is added for this order, so the order is
                    // reported here and never reaches the second pass.
                    BuildReceipt();
                }
                catch (Exception ex)
                {
                    // Every exception type is caught here, but ERROR_MSG_CODE is left unset even
                    // when the exception is a BusinessException.
                    syncResults.Add(new SyncResult { IS_OK = "N", DATA_ID = shippingOrderId, ERROR_MSG = ex.Message });
                    CommonMethod.OrderOperationErrorLog(new operation_error_log
                    {
                        OPEARTION_MODULE = C.R("出库订单"),
                        OPEARTION_FUNCTION = C.R("一键入库"),
                        OPEARTION_INTERFACE_NAME = MethodBase.GetCurrentMethod().Name,
                        OPERATION_DEVICE_TYPE = _isPicked ? DTO.Enum.EnumOperationDeviceType.手持.ToString() : DTO.Enum.EnumOperationDeviceType.PC.ToString(),
                        OPERATION_ERROR_CONTENT = ex.Message,
                        OPERATION_NAME = C.R("出库订单"),
                        ORDER_ID = shippingOrderId,
                        OPERATION_TYPE = OrderTypeEnum.SHIPPING_ORDER.ToString()
                    }, _unity, _unitofWork, _whModel.WH_GID);
                }
            }

            // Second pass: it works only on orders that passed the checks in the first pass.
            var receivingService = _unity.Resolve<IReceivingProcessor>();
            foreach (var item in _receiptEditDtoList)
            {
                string receiptId = string.Empty;
                string shippingOrderId = item.EXTERNAL_RECEIPT_ID2;

                // _receipts is not reloaded after new receipts are saved. In non-picked mode
                // BuildReceipt already rejected orders that had a receipt, so this lookup is null
                // there, and the else branch below is reached only in picked mode.
                _receipt = _receipts.FirstOrDefault(n => n.EXTERNAL_RECEIPT_ID2 == shippingOrderId); //取入库单需要匹配明细，查询视图需要筛选的出库单号，这里用一个字段标识出库单号
                var errorMsg = string.Empty;
                try
                {
                    #region 构造入库
                    if (_receipt == null)//入库单不存在
                    {
                        _receiptList = new List<object>();
                        _receiptList.Add(item.ToConvertValue<ReceiptEditDTO>());
                        // The save takes a list holding only this one converted DTO; any message
                        // it returns aborts this order through the throw below.
                        var retMsgs = _inboundInfoService.SaveReceipt("", _receiptList, _unity, _whModel, false, null);
                        if (retMsgs.Count > 0)
                        {
                            throw new BusinessException(string.Join(";", retMsgs.Select(s => s.ToString())));
                        }
                        // This receiptId drives arrival here and, in picked mode, the later
                        // inventory lookup.
                        receiptId = item.RECEIPT_ID;
                        ArrivalReceipt(receiptId);
                        // A brand-new receipt always goes through arrival (when the owner setting
                        // allows it) and then receiving.
                        Receving(receivingService, item);
                    }
                    else
                    {
                        receiptId = _receipt.RECEIPT_ID;
                        var receiptDto = new ReceiptEditDTO();
                        // The existing receipt header and its loaded lines are mapped into a DTO
                        // so that it can be received the same way as a new one.
                        WmsAutoMapper.Mapper.Map(_receipt, receiptDto);

                        var receiptDetailList = _receiptDetails.Where(l => l.RECEIPT_ID == receiptId).ToList();
                        // An existing receipt with no loaded lines cannot be received, so the
                        // order fails instead.
                        if (!receiptDetailList.Any())
                        {
                            throw new BusinessException(C.R($"入库单{receiptId},明细数据为空"));
                        }
                        WmsAutoMapper.Mapper.Map(receiptDetailList, receiptDto.ReceiptDetailList);

                        // A New receipt gets arrival and receiving, a receipt still below Received
                        // is only received, and one already Received or later is left as it is but
                        // still counts as a success.
                        if (_receipt.RECEIPT_STATUS_SC == ReceiptStatus.New) //新建
                        {
                            ArrivalReceipt(receiptDto.RECEIPT_ID);
                            Receving(receivingService, receiptDto);
                        }
                        else if (_receipt.RECEIPT_STATUS_SC < ReceiptStatus.Received)
                        {
                            Receving(receivingService, receiptDto);
                        }
                    }
                    #endregion

                    #region 拣货
                    // In picked mode the received stock is allocated and picked straight back to
                    // the originating shipping order.
                    if (_isPicked)
                    {
                        _currentOrderDetails = _orderDetails.Where(n => shippingOrderId == n.SHIPPING_ORDER_ID).ToList();
                        var options = new ShippingOrderOptions { IsNotReloadDetail = false }; //目前查询明细只返回正常状态和完成状态的，所以不存在cancel状态的，不需要做过滤

                        // Only inventory rows created by this receipt are candidates for picking.
                        var invs = _repo.GetByQuery<Model.Models.vinventory>(n => n.RECEIPT_ID == receiptId).ToList();
                        // The dictionary is keyed by the inventory row objects and tracks the
                        // quantity still left per row across all lines of the order; a null
                        // AVAILABLE_QTY counts as 0, so that row is never offered.
                        var invQtys = invs.ToDictionary(n => n, n => n.AVAILABLE_QTY.GetValueOrDefault());
                        List<ShippingPickDetailQueryDTO> data = null;
                        List<shipping_pick_detail> retPickDetails = new List<shipping_pick_detail>();
                        foreach (var orderDetail in _currentOrderDetails)
                        {
                            // The allocation processor is bound to one order line before it
                            // receives that line's candidate picks.
                            _allocationProc.SetProcessData(orderDetail.SHIPPING_ORDER_ID, orderDetail.LINE_ID, null, true, true, true, false, false, false);
                            _allocationProc.SetOptions(options);
                            data = new List<ShippingPickDetailQueryDTO>();
                            // For each order line, inventory rows on the receipt with the same SKU
                            // and quantity still left are offered as candidate picks, up to the
                            // line's ORDER_QTY. Quantity taken by one line is not offered again to
                            // later lines. Each candidate takes its own generated PICK_ID.
                            var remainQty = orderDetail.ORDER_QTY.GetValueOrDefault();
                            foreach (var item1 in invs.Where(n => n.SKU_ID == orderDetail.SKU_ID && invQtys[n] > 0).ToList())
                            {
                                if (remainQty <= 0) break;
                                // Example: a line with ORDER_QTY 10 and rows holding 6 and 8 takes
                                // 6 and then 4, leaving 2 on the second row for a later line with
                                // the same SKU.
                                var takeQty = Math.Min(remainQty, invQtys[item1]);
                                var datum = new ShippingPickDetailQueryDTO
                                {
                                    WH_ID = _whModel.WH_GID,
                                    SHIPPING_ORDER_ID = orderDetail.SHIPPING_ORDER_ID,
                                    ORDER_LINE_ID = orderDetail.LINE_ID,
                                    ORDER_STATUS_SC = OrderStatus.New.ToString(),
                                    OWNER_ID = orderDetail.OWNER_ID,
                                    SKU_ID = orderDetail.SKU_ID,
                                    SKU_NAME = orderDetail.SKU_NAME,
                                    ALLOCATED_QTY = takeQty,
                                    PACK_ID = item1.PACK_ID,
                                    PACK_QTY = 1,
                                    UOM_ID = orderDetail.UOM_ID,
                                    EA_UOM_ID = orderDetail.EA_UOM_ID,
                                    LOC = item1.LOC,
                                    LOT = item1.LOT,
                                    LPN_ID = item1.LPN_ID,
                                    CASE_ID = item1.CASE_ID,
                                    PICK_ID = _nextNumberGenService.GenNextNumStr("SHIPPING_PICK_DETAIL", _whModel),
                                    KEY_LOT = item1.KEY_LOT
                                };
                                data.Add(datum);
                                invQtys[item1] -= takeQty;
                                remainQty -= takeQty;
                            }
                            // The candidate list can be empty when no stock matches; it is still
                            // passed on for execution.
                            _allocationProc.ManualExceute(data);
                            // The pick processor is fed the order, line and pick details produced
                            // by the allocation run just before, so this step has to follow
                            // ManualExceute.
                            _pickProc.SetProcessData(_allocationProc.Order, _allocationProc.Detail, null, true, false, true, false, true, false);
                            _pickProc.UpdateWave = false;
                            _pickProc.HasStockup = false;
                            _pickProc.SetOptions(options);
                            _pickProc.IgnoreStatus();
                            _pickProc.ManualExceute(_allocationProc.PickDetails);
                            // The pick detail rows are collected here and added to the context
                            // only after every line is processed.
                            retPickDetails.AddRange(_allocationProc.PickDetails);
                        }
                        // This is the sum of ORDER_QTY over the order's lines; null quantities are
                        // skipped, and all nulls give 0.
                        var otherQty = _currentOrderDetails.Sum(n => n.ORDER_QTY).GetValueOrDefault();
                        _allocationProc.UpdateOrderInfo(otherQty);
                        _pickProc.UpdateOrderInfo(otherQty);
                        // Both processors build up raw SQL during execution; it runs here, before
                        // the order status is updated and the work is committed.
                        if (!string.IsNullOrEmpty(_allocationProc.ExecSqlStr))
                            _unitofWork.DataContext.Database.ExecuteSqlRaw(_allocationProc.ExecSqlStr);
                        if (!string.IsNullOrEmpty(_pickProc.ExecSqlStr))
                            _unitofWork.DataContext.Database.ExecuteSqlRaw(_pickProc.ExecSqlStr);
                        _pickProc.UpdateOrderStatus();

                        if (retPickDetails.Count > 0) //1.2.1 拣货引起的操作--程序单独进行明细新增
                            _unitofWork.DataContext.shipping_pick_detail.AddRange(retPickDetails);
                        // One commit per order persists the picking work for that order.
                        _unitofWork.Commit();
                        //1.2.5 检查波次，并计算波次状态
                        if (!string.IsNullOrEmpty(_vorder.WAVE_ID))
                        {
                            // The wave status is updated only when the order belongs to a wave,
                            // and only after the commit.
                            _outboundCommonMethod.AsyncUpdateWaveStatus(_vorder.WAVE_ID, _whModel);
                        }
                    }
                    // In non-picked mode success means the receipt was saved and received; in
                    // picked mode it also covers allocation and picking.
                    syncResults.Add(new SyncResult { IS_OK = "Y", DATA_ID = item.EXTERNAL_RECEIPT_ID2 });
                    #endregion
                    // The finally block still runs on continue, but errorMsg is empty, so nothing
                    // is logged.
                    continue;
                }
                catch (BusinessException e)
                {
                    errorMsg = e.Message;
                    // A BusinessException also carries its message code into the result.
                    syncResults.Add(new SyncResult { IS_OK = "N", DATA_ID = item.EXTERNAL_RECEIPT_ID2, ERROR_MSG = e.Message, ERROR_MSG_CODE = e.MesssageCode });
                }
                catch (Exception ex)
                {
                    errorMsg = ex.Message;
                    syncResults.Add(new SyncResult { IS_OK = "N", DATA_ID = item.EXTERNAL_RECEIPT_ID2, ERROR_MSG = ex.Message });
                }
                finally
                {
                    // An error log row is written only when one of the catch blocks set errorMsg.
                    if (!string.IsNullOrEmpty(errorMsg))
                    {
                        CommonMethod.OrderOperationErrorLog(new operation_error_log
                        {
                            OPEARTION_MODULE = C.R("出库订单"),
                            OPEARTION_FUNCTION = C.R("一键入库"),
                            OPEARTION_INTERFACE_NAME = MethodBase.GetCurrentMethod().Name,
                            OPERATION_DEVICE_TYPE = _isPicked ? DTO.Enum.EnumOperationDeviceType.手持.ToString() : DTO.Enum.EnumOperationDeviceType.PC.ToString(),
                            OPERATION_ERROR_CONTENT = errorMsg,
                            OPERATION_NAME = C.R("出库订单"),
                            ORDER_ID = item.EXTERNAL_RECEIPT_ID2,
                            OPERATION_TYPE = OrderTypeEnum.SHIPPING_ORDER.ToString()
                        }, _unity, _unitofWork, _whModel.WH_GID);
                    }
                }
            }
            // Each loaded order gets exactly one result, either from the first pass (failure) or
            // from the second pass.
            return syncResults;
        }

        /// <summary>
        /// 到达
        /// </summary>
        /// <param name="receiptId"></param>
        /// <returns></returns>
        private void ArrivalReceipt(string receiptId)
        {
            // The first loaded owner setting is used, not the one matched to this receipt's owner;
            // without a setting, or without IS_ARRIVAL "Y", arrival is skipped.
            var ownerRpSetting = _ownerRpSettings.FirstOrDefault();
            if (ownerRpSetting != null && ownerRpSetting.IS_ARRIVAL == "Y")
            {
                // The arrival call takes rows of id arrays, so a single row is built with this
                // receipt's id.
                var arrivalReceiptIds = new List<object[]> { new object[] { receiptId } };
                // A non-empty returned string means arrival failed; it is turned into a
                // BusinessException so that the caller records this order as failed.
                var errMsg = _inboundInfoService.ArrivalReceipt(arrivalReceiptIds, _unity);
                if (!string.IsNullOrEmpty(errMsg))
                {
                    throw new BusinessException(errMsg);
                }
                // The message is sent only after a successful arrival.
                AppServiceCommon.SendMessage(_unity);
            }
        }

        /// <summary>
        /// 入库
        /// </summary>
        /// <param name="receivingService"></param>
        /// <param name="receiptDto"></param>
        /// <returns></returns>
        private void Receving(IReceivingProcessor receivingService, ReceiptEditDTO receiptDto)
        {
            // Every receipt line is received for its full EXPECTED_QTY, with no partial
            // quantities.
            foreach (var detailEditDto in receiptDto.ReceiptDetailList)
            {
                // The line's lot attributes and dates are copied into the lot info so that the
                // received stock keeps the same lot data as the line.
                LotAttributeInfo lotAttributeInfo = new LotAttributeInfo
                {
                    Lot = new LotAttributeEditDTO
                    {
                        SKU_PROPERTY = detailEditDto.SKU_PROPERTY,
                        EXPIRE_DATE = detailEditDto.EXPIRE_DATE,
                        PRODUCE_DATE = detailEditDto.PRODUCE_DATE,
                        EXTERNAL_LOT = detailEditDto.EXTERNAL_LOT,
                        VENDOR_ID = detailEditDto.VENDOR_ID,
                        LOT_ATTR01 = detailEditDto.LOT_ATTR01,
                        LOT_ATTR02 = detailEditDto.LOT_ATTR02,
                        LOT_ATTR03 = detailEditDto.LOT_ATTR03,
                        LOT_ATTR04 = detailEditDto.LOT_ATTR04,
                        LOT_ATTR05 = detailEditDto.LOT_ATTR05,
                        LOT_ATTR06 = detailEditDto.LOT_ATTR06,
                        LOT_ATTR07 = detailEditDto.LOT_ATTR07,
                        LOT_ATTR08 = detailEditDto.LOT_ATTR08,
                        LOT_ATTR09 = detailEditDto.LOT_ATTR09,
                        LOT_ATTR10 = detailEditDto.LOT_ATTR10,
                        LOT_ATTR11 = detailEditDto.LOT_ATTR11,
                        LOT_ATTR12 = detailEditDto.LOT_ATTR12,
                        LOT_ATTR13 = detailEditDto.LOT_ATTR13,
                        LOT_ATTR14 = detailEditDto.LOT_ATTR14,
                        LOT_ATTR15 = detailEditDto.LOT_ATTR15
                    }
                };
                receivingService.RecevingLine(detailEditDto.RECEIPT_ID, detailEditDto.LINE_ID, lotAttributeInfo, (decimal)detailEditDto.EXPECTED_QTY);
            }
        }

        /// <summary>
        /// Depends on _ownerIds having been set by SetOwnerRpSetting's caller.
        /// </summary>
        private void SetOwnerRpSetting()
        {
            _ownerRpSettings = _repo.GetByQuery<owner_rp_setting>(n => _ownerIds.Contains(n.OWNER_ID)).ToList();
        }
        #endregion

        #region 1.2.4 检查是否存在出库生成的入库单
        private void CheckExistReceipt()
        {
            // Throws when a receipt linked to the current shipping order was loaded during setup.
            if (_receipt != null)
            {
                throw new BusinessException(C.R($"出库订单{_vorder.SHIPPING_ORDER_ID},已经生成入库单"));
            }
        }
        #endregion

        #region 1.2.5 构造入库
        /// <summary>
        /// The checks run in this order: order status, then line existence, then (in non-picked
        /// mode only) whether a receipt already exists. Any failure throws before a DTO is added.
        /// </summary>
        private void BuildReceipt()
        {
            //检查出库单状态
            CheckStatus();
            //检查出库单明细
            CheckDetailExist();

            if (!_isPicked) //目前只有从出库一键入库查询出库单时才会查出这张表，一键收货查询入库单，所以当查询入库单时不需要这个判断，下次修改需要注意
            {
                //检查是否存在出库生成的入库单
                CheckExistReceipt();
            }

            var receiptDto = new ReceiptEditDTO();

            // EXTERNAL_RECEIPT_ID2 holds the shipping order id, and the second pass uses it to
            // match results, logs and existing receipts.
            receiptDto.EXTERNAL_RECEIPT_ID = _vorder.EXTERNAL_ORDER_ID;
            receiptDto.EXTERNAL_RECEIPT_ID2 = _vorder.SHIPPING_ORDER_ID;
            receiptDto.RECEIPT_TYPE_SC = "CrossDock";//1.2.3 对新建入库单，单据来源类型赋值“交叉”
            receiptDto.OWNER_ID = _vorder.OWNER_ID;
            receiptDto.SKU_OWNER_ID = _vorder.SKU_OWNER_ID;
            receiptDto.CARRIER_ID = _vorder.CARRIER_ID;
            receiptDto.CUSTOMER_ID = _vorder.CUSTOMER_ID;
            receiptDto.CUSTOMER_NAME = _vorder.CUSTOMER_NAME;
            receiptDto.TRANSPORT_MODE_GID = _vorder.TRANSPORT_MODE_GID;
            receiptDto.TRANSPORT_MODE_ID = _vorder.TRANSPORT_MODE_ID;
            receiptDto.SRC_PORT = _vorder.SRC_PORT;
            receiptDto.DEST_PORT = _vorder.DEST_PORT;
            // Each order line becomes one receipt line with the same LINE_ID.
            foreach (var detail in _currentOrderDetails)
            {
                receiptDto.ReceiptDetailList.Add(new ReceiptDetailEditDTO
                {
                    EXTERNAL_LINE_ID = detail.EXTERNAL_LINE_ID,
                    EXTERNAL_RECEIPT_ID = receiptDto.EXTERNAL_RECEIPT_ID,
                    SKU_NAME = detail.SKU_NAME,
                    SKU_OWNER_ID = detail.SKU_OWNER_ID,
                    LINE_ID = detail.LINE_ID,
                    SKU_ID = detail.SKU_ID,
                    ORIGINAL_QTY = detail.ORIGINAL_QTY,
                    PACK_ID = detail.PACK_ID,
                    PACK_QTY = detail.PACK_QTY,
                    EXPECTED_QTY = detail.ORDER_QTY.GetValueOrDefault(),
                    //lot
                    LOT_ATTR01 = detail.LOT_ATTR01,
                    LOT_ATTR02 = detail.LOT_ATTR02,
                    LOT_ATTR03 = detail.LOT_ATTR03,
                    LOT_ATTR04 = detail.LOT_ATTR04,
                    LOT_ATTR05 = detail.LOT_ATTR05,
                    LOT_ATTR06 = detail.LOT_ATTR06,
                    LOT_ATTR07 = detail.LOT_ATTR07,
                    LOT_ATTR08 = detail.LOT_ATTR08,
                    LOT_ATTR09 = detail.LOT_ATTR09,
                    LOT_ATTR10 = detail.LOT_ATTR10,
                    LOT_ATTR11 = detail.LOT_ATTR11,
                    LOT_ATTR12 = detail.LOT_ATTR12,
                    LOT_ATTR13 = detail.LOT_ATTR13,
                    LOT_ATTR14 = detail.LOT_ATTR14,
                    LOT_ATTR15 = detail.LOT_ATTR15,
                    SKU_PROPERTY = detail.SKU_PROPERTY,
                    PRODUCE_DATE = detail.PRODUCE_DATE,
                    EXPIRE_DATE = detail.EXPIRE_DATE,
                    EXTERNAL_LOT = detail.EXTERNAL_LOT,
                    LOC = "STAGE" // 按需求，中转库到达后，自动放到STAGE库位, 无库位也需要有一个库位
                });
            }
            // The DTO is queued only after every check has passed; saving it is left to the second
            // pass.
            _receiptEditDtoList.Add(receiptDto);
        }

        #region 检查出库单是否有效
        private void CheckStatus()
        {
            // Only orders still in New status may go through this process.
            if (_vorder.ORDER_STATUS_SC != OrderStatus.New)
            {
                throw new BusinessException(C.R($"出库订单{_vorder.SHIPPING_ORDER_ID},开放状态才允许一键入库"));
            }
        }

        private void CheckDetailExist()
        {
            // An order with no loaded lines fails here instead of producing an empty receipt.
            if (!_currentOrderDetails.Any())
            {
                throw new BusinessException(C.R($"出库订单{_vorder.SHIPPING_ORDER_ID},明细不存在"));
            }
        }

        #endregion
        #endregion
    }
}
