/*
 * Edits a stored outbound shipping order. EditOrder merges the incoming DTO onto the existing
 * order, validates it, and then updates the header and its transport, trade-partner and UDF
 * records. It matches each incoming detail line to a stored line, updating the matches and
 * inserting the rest, and inserts any new equipment lines before committing. The helper methods
 * share instance fields such as _processOrder, _existOrder, _maxLineId, _ownerInfo and
 * _cacheSysSetting, so they rely on the fixed call order inside EditOrder. All of this runs inside
 * a lock manager named "SaveShippingOrder". The lower region exposes related data: a lazily
 * created detail-create operation, order registration by id, and existence checks that throw
 * BusinessException.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.DataDefaultRule;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    /// <summary>    
    ///出库订单
    /// </summary>    
    public partial class ShippingOrderService
    {
        #region 编辑出库单


        /// <summary>
        /// 编辑出库单
        /// </summary>
        /// <param name="order"></param>
        public void EditOrder(ShippingOrderEditDTO order)
        {
            // The start time and the DTO go into fields before anything else runs, because the
            // helpers called next take no arguments and work on instance state.
            _sDate = DateTime.Now;
            _processOrder = order;
            Reset();
            FullSkuOwnerId();
            RegisterSysSetting();

            // The lock manager is disposed at the end of this using block, so any lock taken below
            // is held through Commit or through the catch path.
            using (var quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("SaveShippingOrder"))
            {
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(_unity));
                quantumLockManager.SetExpireTime(600000);

                // This Init receives the DTO mapped to the v_shipping_list view type, which is a
                // different overload from Init(string) further down.
                Init(WmsAutoMapper.Mapper.Map<ShippingOrderEditDTO, v_shipping_list>(_processOrder));
                List<string> uniqueFieldList = GetUniqueFields();
                CheckUniqueFields(uniqueFieldList);

                // A key is built only when unique fields are configured. Stripping '|' means a key
                // made of nothing but separators, such as "||", becomes empty and takes no lock.
                if (uniqueFieldList != null && uniqueFieldList.Any())
                {
                    _uniqueKey = CommonMethod.GenerateUniqueKey(_processOrder, uniqueFieldList.ToArray());
                    if (!string.IsNullOrWhiteSpace(_uniqueKey.Replace("|", "")))
                    {
                        quantumLockManager.Init(_uniqueKey, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
                        quantumLockManager.Lock();
                    }
                }

                // CheckDuplicate runs after the key lock, so the duplicate check happens while the
                // key is held; SetOrder must precede the code that reads _existOrder.
                CheckDuplicate();
                SetOrder();
                CheckOrderNoExist();
                _ownerInfo = _unity.Resolve<CacheOwnerInfo>();
                SetDefaultValue();

                // The stored status, not the incoming one, decides this. Only orders still in New
                // status have their header total fields passed through UpdateQty with 0; the
                // per-line UpdateShippingOrderTotalQTY calls below then adjust dataOrder.
                if (_existOrder.ORDER_STATUS_SC == OrderStatus.New)
                {
                    CommonMethod.UpdateQty(_processOrder, 0, "TOTAL_ORIGINAL_QTY", "TOTAL_ORDER_QTY", "CONTAINER_QTY", "TOTAL_STOCKUP_QTY");
                }

                // ORDER_FROM_SC is reassigned after the merge, so the stored source always wins
                // over whatever MapData produced.
                _processOrder = CommonMethod.MapData(_existOrder, _processOrder);
                _processOrder.ORDER_FROM_SC = _existOrder.ORDER_FROM_SC; //2020-11-23 ORDER_FROM_SC属性进入页面时，视为基础数据

                // A status of "0" is normalised to the string form of OrderStatus.New.
                if (_processOrder.ORDER_STATUS_SC == "0")
                    _processOrder.ORDER_STATUS_SC = OrderStatus.New.ToString();

                string skuOwnerId = _existOrder.SKU_OWNER_ID;
                // The edit-control check uses the stored owner id rather than the one on the DTO.
                _outboundInfoService.CheckEditControl(_unity, skuOwnerId, _processOrder.ORDER_TYPE_SC, _processOrder.ORDER_FROM_SC, EnumEditControl.创建);

                //塞值
                _processOrder.ORDER_DATE = _processOrder.ORDER_DATE == null ? DateTime.Now : _processOrder.ORDER_DATE;
                // If the DTO carries no id, the stored order's id is used, and orderId then keys
                // every lookup and query below.
                if (string.IsNullOrEmpty(_processOrder.SHIPPING_ORDER_ID)) _processOrder.SHIPPING_ORDER_ID = _existOrder.SHIPPING_ORDER_ID;
                string orderId = _processOrder.SHIPPING_ORDER_ID;
                bool newUdf = false;
                bool newTrade = false;
                bool newTransport = false;

                // Nulls on the DTO are converted before it is mapped onto the entity records.
                CommonMethod.ConvertNULL(_processOrder, true);

                #region 订单头    
                //订单头
                shipping_order dataOrder = _crud.GetByID<shipping_order>(orderId);
                // The tracked header entity is overwritten from the DTO and later saved through
                // _crud.Update.
                WmsAutoMapper.Mapper.Map<ShippingOrderEditDTO, shipping_order>(_processOrder, dataOrder);
                CommonMethod.AutoFillModelData(dataOrder, _unity);

                //运输信息
                shipping_transport dataTransport = _crud.GetByID<shipping_transport>(orderId);
                // Transport, trade-partner and UDF records follow the same pattern: load by order
                // id, and if none exists create one and set a flag so the save block inserts it.
                if (dataTransport == null)
                {
                    dataTransport = new shipping_transport();
                    newTransport = true;
                }
                WmsAutoMapper.Mapper.Map<ShippingOrderEditDTO, shipping_transport>(_processOrder, dataTransport);
                CommonMethod.AutoFillModelData(dataTransport, _unity);

                //贸易伙伴
                shipping_trade_partner dataTrade = _crud.GetByID<shipping_trade_partner>(orderId);
                if (dataTrade == null)
                {
                    dataTrade = new shipping_trade_partner();
                    newTrade = true;
                }
                WmsAutoMapper.Mapper.Map<ShippingOrderEditDTO, shipping_trade_partner>(_processOrder, dataTrade);
                CommonMethod.AutoFillModelData(dataTrade, _unity);

                //自定义字段
                shipping_udf dataUdf = _crud.GetByID<shipping_udf>(orderId);
                if (dataUdf == null)
                {
                    dataUdf = new shipping_udf();
                    newUdf = true;
                }
                WmsAutoMapper.Mapper.Map<ShippingOrderEditDTO, shipping_udf>(_processOrder, dataUdf);
                CommonMethod.AutoFillModelData(dataUdf, _unity);
                #endregion

                // Repeated-SKU checks run before the detail list is replaced by its BOM-expanded
                // form.
                CheckRepeatSkuOrderDetail();
                CheckRepeatSkuExist();

                //初始化bom明细
                _processOrder.ShippingOrderDetailList = InitBomDetail(_processOrder.ShippingOrderDetailList);

                //记录包
                var packIds = _processOrder.ShippingOrderDetailList.Where(n => !string.IsNullOrEmpty(n.PACK_ID)).Select(s => s.PACK_ID).Distinct().ToList();

                //记录商品
                var skuIds = _processOrder.ShippingOrderDetailList.Select(s => s.SKU_ID).Distinct().ToList().ToArray();

                //明细
                var dataOrderDetailProcessor = _unity.Resolve<DataDefaultRuleOutboundDetailProcessor>();
                
                // The owner cache and pack service are primed with the distinct SKU and pack ids
                // taken from the expanded list, before the loop checks each line against them.
                _ownerInfo.AddSkus(_processOrder.SKU_OWNER_ID, skuIds);
                _ownerInfo.AddSkuRules(_processOrder.SKU_OWNER_ID, skuIds);
                _ownerInfo.AddSkuUdfs(_processOrder.SKU_OWNER_ID, skuIds);
                skuPackService.Register2(packIds);
                // The counter set here feeds both new detail lines and equipment lines. For
                // example, if it is 5, two new details get 6 and 7 and one equipment line then
                // gets 8.
                SetMaxOrderLineId();

                List<shipping_order_detail> orderdetailList = new List<shipping_order_detail>();
                List<shipping_detail_lot> shippingDetailLots = new List<shipping_detail_lot>();
                List<shipping_detail_udf> shippingDetailUdfs = new List<shipping_detail_udf>();

                // Stored details, lots and UDFs are each queried once for the order and then
                // matched in memory for each line.
                var dataOrderDetail = _crud.GetByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == orderId, true, false);
                var dataOrderDetailLot = _crud.GetByQuery<shipping_detail_lot>(n => n.SHIPPING_ORDER_ID == orderId, true, false);
                var dataOrderDetailUdf = _crud.GetByQuery<shipping_detail_udf>(n => n.SHIPPING_ORDER_ID == orderId, true, false);

                FullSkuOwnerId(_processOrder.ShippingOrderDetailList, _processOrder.SKU_OWNER_ID);

                foreach (var detail in _processOrder.ShippingOrderDetailList)
                {
                    //检查明细的sku是否未停用、未删除、允许出库
                    CheckSku(detail);

                    // A line is matched first by LINE_ID.
                    var detailModel = dataOrderDetail.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId && n.LINE_ID == detail.LINE_ID);

                    //按外部行号匹配明细
                    if (detailModel == null)
                    {
                        // The fallback match on the external line number is tried only when that
                        // number is positive, so a zero never matches this way.
                        if (detail.EXTERNAL_LINE_ID > 0)
                        {
                            detailModel = dataOrderDetail.FirstOrDefault(q => q.SHIPPING_ORDER_ID == orderId && q.EXTERNAL_LINE_ID == detail.EXTERNAL_LINE_ID);
                        }
                    }

                    // For a line with no stored match, detailModel is null here.
                    CheckSkuInv(detail, detailModel);

                    // New line: after CanAddDetail and the default values, the detail receives the
                    // next line id and its entity, lot and UDF rows are built and queued for
                    // insert.
                    if (detailModel == null)
                    {
                        CanAddDetail(skuOwnerId, dataOrder);
                        //塞值
                        SetDetailValue(detail);                        

                        detail.SHIPPING_ORDER_ID = _processOrder.SHIPPING_ORDER_ID;
                        detail.LINE_ID = ++_maxLineId;//单号处理               
                        detailModel = new shipping_order_detail();
                        WmsAutoMapper.Mapper.Map(detail, detailModel);
                        CommonMethod.AutoFillModelData(detailModel, _unity);
                        CommonMethod.ConvertNULL(detailModel, true);
                        orderdetailList.Add(detailModel);

                        //批次属性
                        var detailLot = new shipping_detail_lot();
                        WmsAutoMapper.Mapper.Map(detail, detailLot);
                        // New lines take lot defaults from SetLotAttrDefault2, while an existing
                        // line that has no lot row uses SetLotAttrDefault.
                        CommonMethod.SetLotAttrDefault2(_unity, detailLot, "OT", detailModel.SKU_OWNER_ID, detailModel.OWNER_ID, detailModel.SKU_ID);
                        CommonMethod.AutoFillModelData(detailLot, _unity);
                        shippingDetailLots.Add(detailLot);

                        //配置属性
                        var detailUdf = new shipping_detail_udf();
                        WmsAutoMapper.Mapper.Map(detail, detailUdf);
                        CommonMethod.AutoFillModelData(detailUdf, _unity);
                        shippingDetailUdfs.Add(detailUdf);
                        // For an insert, the old detail is passed as null and the new entity as
                        // the current one.
                        _outboundInfoService.UpdateShippingOrderTotalQTY(_unity, dataOrder, null, detailModel, "insert", _cacheSysSetting);
                    }
                    else
                    {
                        //检查是否可编辑
                        CheckDetailStatus(detailModel);

                        // A matched line keeps its stored LINE_ID and order id even when it was
                        // found by external line number, so the DTO's LINE_ID is overwritten.
                        detail.LINE_ID = detailModel.LINE_ID;
                        detail.SHIPPING_ORDER_ID = detailModel.SHIPPING_ORDER_ID;

                        var detailLot = dataOrderDetailLot.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId && n.LINE_ID == detailModel.LINE_ID);
                        var detailUdf = dataOrderDetailUdf.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId && n.LINE_ID == detailModel.LINE_ID);
                        
                        // Edit control compares the stored rows with the incoming detail before
                        // any mapping overwrites them, so this call must stay ahead of the Map
                        // calls.
                        CheckEditControl(detailModel, detailLot, detailUdf, detail);

                        //明细项处理
                        CommonMethod.UpdateQty(detail, 0, "ORDER_QTY", "PACK_QTY", "ORIGINAL_QTY");
                        // Mapping onto the tracked entity changes it in place; it is not added to
                        // orderdetailList, which holds inserts only.
                        WmsAutoMapper.Mapper.Map(detail, detailModel);
                        CommonMethod.AutoFillModelData(detailModel, _unity);

                        if (detailLot == null)
                        {
                            detailLot = new shipping_detail_lot();
                            WmsAutoMapper.Mapper.Map(detail, detailLot);
                            CommonMethod.SetLotAttrDefault(_unity, detailLot, "OT", detailModel.SKU_OWNER_ID, detailModel.OWNER_ID, detailModel.SKU_ID);

                            // A newly created lot row is queued only if mapping gave it a
                            // SHIPPING_ORDER_ID; otherwise it is discarded.
                            if (!CommonMethod.DTOValueIsNull(detailLot, "SHIPPING_ORDER_ID"))
                            {
                                CommonMethod.AutoFillModelData(detailLot, _unity);
                                shippingDetailLots.Add(detailLot);
                            }
                        }
                        else
                        {
                            WmsAutoMapper.Mapper.Map(detail, detailLot);
                            CommonMethod.AutoFillModelData(detailLot, _unity);
                        }

                        if (detailUdf == null)
                        {
                            detailUdf = new shipping_detail_udf();
                            WmsAutoMapper.Mapper.Map(detail, detailUdf);
                            // A missing UDF row follows the same rule as the lot row and is queued
                            // only if SHIPPING_ORDER_ID was mapped.
                            if (!CommonMethod.DTOValueIsNull(detailUdf, "SHIPPING_ORDER_ID"))
                            {
                                CommonMethod.AutoFillModelData(detailUdf, _unity);
                                shippingDetailUdfs.Add(detailUdf);
                            }
                        }
                        else
                        {
                            WmsAutoMapper.Mapper.Map(detail, detailUdf);
                            CommonMethod.AutoFillModelData(detailUdf, _unity);
                        }

                        // The tracked entity and a freshly mapped copy of the incoming line are
                        // passed with "update".
                        _outboundInfoService.UpdateShippingOrderTotalQTY(_unity, dataOrder, detailModel, WmsAutoMapper.Mapper.Map(detail, new shipping_order_detail()), "update", _cacheSysSetting);
                    }

                    //保存批次属性约束
                    _outboundInfoService.SaveLotAttrConstraint(detail, _unity);

                }

                //设备明细
                List<shipping_equipment_detail> equipmentList = new List<shipping_equipment_detail>();
                // Equipment lines are insert-only. An equipment number already stored for this
                // order throws, and each new line gets New status, the next line id and a
                // generated GUID.
                if (_processOrder.EquipmentDetailList != null && _processOrder.EquipmentDetailList.Count > 0)
                {
                    var dataShippingEquipmentDetail = _crud.GetByQuery<shipping_equipment_detail>(x => x.SHIPPING_ORDER_ID == _processOrder.SHIPPING_ORDER_ID, true, false);
                    foreach (var item in _processOrder.EquipmentDetailList)
                    {
                        item.EQIPMENT_STATUS = ReceiptStatus.New.ToString();

                        var shippingEquipmentDetail = dataShippingEquipmentDetail.FirstOrDefault(f => f.EQUIPMENT_NO == item.EQUIPMENT_NO);
                        if (shippingEquipmentDetail != null)
                        {
                            throw new BusinessException(String.Format(C.R("CreateOrderService_003"), _processOrder.SHIPPING_ORDER_ID, item.EQUIPMENT_NO));
                        }

                        item.LINE_ID = ++_maxLineId;
                        shippingEquipmentDetail = new shipping_equipment_detail();
                        WmsAutoMapper.Mapper.Map(item, shippingEquipmentDetail);
                        CommonMethod.AutoFillModelData(shippingEquipmentDetail, _unity);
                        CommonMethod.ConvertNULL(shippingEquipmentDetail, true);
                        shippingEquipmentDetail.GUID = CommonMethod.GenerateGUID();

                        equipmentList.Add(shippingEquipmentDetail);
                    }
                }

                // Every write, the logs and Commit sit inside this try. Any exception resets the
                // wrapper and is rethrown as a BusinessException carrying only the message, not
                // the original exception type.
                try
                {
                    //保存订单头
                    _crud.Update(dataOrder);

                    // Only side records created above are inserted; existing ones were changed in
                    // memory by the mapping.
                    if (newTransport)
                    {
                        _unitOfWorkWrap.Insert(dataTransport);
                    }

                    if (newTrade)
                    {
                        _unitOfWorkWrap.Insert(dataTrade);
                    }

                    if (newUdf)
                    {
                        _unitOfWorkWrap.Insert(dataUdf);
                    }

                    if (orderdetailList.Any())
                    {
                        _unitOfWorkWrap.Insert(orderdetailList);
                    }

                    if (shippingDetailLots.Any())
                    {
                        _unitOfWorkWrap.Insert(shippingDetailLots);
                    }

                    if (shippingDetailUdfs.Any())
                    {
                        _unitOfWorkWrap.Insert(shippingDetailUdfs);
                    }

                    //日志
                    _commonMethod.ShippingOrderOperationNew(dataOrder.SHIPPING_ORDER_ID, string.Empty, "ReviewService_000002", string.Empty, "OutboundInfoService_000022", _unity, _unitofWork, operationType: "SHIPPING_ORDER", unitOfWorkWrap: _unitOfWorkWrap);

                    //记录运单日志
                    if (!string.IsNullOrEmpty(dataOrder.WAYBILL_NO))
                    {
                        // The waybill log entry is written only when the order has a waybill
                        // number, which is appended after the "{1}" prefix.
                        _commonMethod.ShippingOrderOperationNew(dataOrder.SHIPPING_ORDER_ID, string.Empty, "OutboundInfoService_000019", "{1}" + dataOrder.WAYBILL_NO, "OutboundInfoService_000020", _unity, _unitofWork, operationType: "SHIPPING_ORDER", unitOfWorkWrap: _unitOfWorkWrap);
                    }

                    if (equipmentList.Any())
                    {
                        // Equipment rows are added straight to the data context rather than
                        // through the wrapper.
                        _unitofWork.DataContext.shipping_equipment_detail.AddRange(equipmentList);
                        _commonMethod.ShippingOrderOperationNew(_processOrder.SHIPPING_ORDER_ID, string.Empty, C.R("BaseInfoService_000302"), string.Empty, "OutboundInfoService_000050", _unity, _unitofWork, operationType: "SHIPPING_ORDER", unitOfWorkWrap: _unitOfWorkWrap);
                    }

                    // The timeout check runs after all writes are staged and before Commit.
                    CheckTimeOut();

                    // EditOrderSendMessage is assigned as a delegate here and is not called by
                    // this method.
                    CompleteAction = EditOrderSendMessage;

                    // 构建出库订单关联数据
                    BuildShippingRelatedData(
                        dataOrder,
                        _crud.GetByID<shipping_process>(_processOrder.SHIPPING_ORDER_ID),
                        _crud.GetByQuery<shipping_process_list>(processGroup => processGroup.ORDER_ID == _processOrder.SHIPPING_ORDER_ID, true, false),
                        dataTrade,
                        dataTransport,
                        dataUdf,
                        orderdetailList,
                        shippingDetailLots,
                        shippingDetailUdfs
                    );

                    // Because Commit is inside the try, a failure during commit also resets the
                    // wrapper.
                    Commit();
                }
                catch (Exception ex)
                {
                    _unitOfWorkWrap.Reset();

                    //修改错误消息提示2019-11-21
                    throw new BusinessException(ex.Message);
                }
            }
        }

        #endregion

        #region Build Shipping Order Related Data

        /// <summary>
        /// Creates the operation on first read and reuses it afterwards; SetOrderDetailOperation
        /// can replace it.
        /// </summary>
        public OrderDetailCreateOperation Operation
        {
            get
            {
                if (operation == null)
                {
                    operation = new OrderDetailCreateOperation();
                }

                return operation;
            }
        }

        /// <summary>
        /// Reads the order from relatedData on every access and does not cache it.
        /// </summary>
        private shipping_order order
        {
            get => relatedData.GetOrder();
        }

        /// <summary>
        /// Registers the id with relatedData; CheckExist and the order property read what this
        /// registration loads.
        /// </summary>
        public void Init(string orderId)
        {
            relatedData.Register(orderId);
        }

        public void CheckExist()
        {
            // Throws when no order was loaded for the registered id, naming that id in a message
            // assembled from C.R text.
            if (relatedData.GetOrder() == null)
            {
                throw new BusinessException(C.R("出库单") + ":[" + relatedData.OrderId + "]" + C.R("数据不存在或已删除") + "!");
            }
        }

        /// <summary>
        /// The line id is used only in the error message; the lookup of orderDetail is left to the
        /// caller.
        /// </summary>
        private void CheckDetailExist(
            decimal lineId,
            shipping_order_detail orderDetail
        )
        {
            if (orderDetail == null)
            {
                throw new BusinessException($"{C.R("出库单")}:[{relatedData.OrderId}],{C.R("明细")}:[{lineId}]{C.R("数据不存在或已删除")}!");
            }
        }

        public void SetOrderDetailOperation(OrderDetailCreateOperation operation)
        {
            this.operation = operation;
        }

        /// <summary>
        /// Returns the backing field itself, so callers can change the list.
        /// </summary>
        public List<shipping_order_detail> ShippingOrderDetails
        {
            get => shippingOrderDetails;
        }

        /// <summary>
        /// Returns the field, not the local list of the same name inside EditOrder, which shadows
        /// it there.
        /// </summary>
        public List<shipping_detail_lot> ShippingDetailLots
        {
            get => shippingDetailLots;
        }

        #endregion
    }
}
