/*
 * Creates an outbound shipping order from an edit DTO and stages every row it needs in one unit of
 * work before committing. CreateOrder keeps the order in the instance field _processOrder and runs
 * the steps in a fixed order: it loads settings, can take a lock keyed by the order's unique
 * fields, runs the checks and defaults, and splits the header into four tables. It then merges
 * duplicate lines, builds detail, lot and UDF rows with running line numbers, and builds
 * process-step rows from the owner's operation setting. On success it hands CreateOrderSendMessage
 * to CompleteAction before Commit. The remaining private helpers cover an edited order: its
 * messages, the SKU property group rule, edit-control and status checks, and whether lines may
 * still be added.
 */
using SCM.WMS7.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using AutoMapper;
using Quantum.Framework.Infrastructure;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.OrmEx.SqlStruct;
using SCM.Contract.WMS7;
using SCM.WMS7.Model.Models;
using SCM.Contract.Log;
using SCM.Contract.Mobile;
using SCM.Contract.WebApi;
using SCM.Contract.WebWork;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache.Models;
using SCM.WMS7.Service.Common.ConstTable;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.DataDefaultRule;
using SCM.WMS7.Service.Common.Processor.DataValidator;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.ValueAdded;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Search;
using System.ServiceModel;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.EntityFrameworkCore.Exceptions;
using SCM.WMS7.Service.Common.Cache.Models.Procedure;
using SCM.WMS7.Service.BaseInfo;
using Quantum.Framework.IService;
using Quantum.FrameWorkCore.JsonEx;
using System.Data;
using SCM.WMS7.Service.CenterApi;
using Quantum.Framework.Infrastructure.Extensions;

namespace SCM.WMS7.Service
{
    // ANCHOR 出库单新建
    public partial class ShippingOrderService : IService.IShippingOrderService
    {
        /// <summary>
        /// Returns SHIPPING_ORDER_ID as it stands on _processOrder after every step. Failures
        /// raised by the checks before the inner try propagate unchanged. Failures inside the inner
        /// try, including Commit, are logged and rethrown as a BusinessException that carries only
        /// the message.
        /// </summary>
        public string CreateOrder(ShippingOrderEditDTO order)
        {
            // These instance fields are set before Reset and every helper call, so the helpers see
            // create mode and the same order object. Because the order lives in a field, every
            // call on one instance shares it.
            isCreateOrder = true;
            isForward = true;
            _sDate = DateTime.Now;
            this._processOrder = order;
            // An order sent without a line list is saved with its header only.
            this._processOrder.ShippingOrderDetailList ??= new List<ShippingOrderDetailEditDTO>();
            this.Reset();
            FullSkuOwnerId();
            RegisterSysSetting();
            // For service-created orders, an empty ORDER_FROM_SC is filled from setting SYS-10040
            // for the order's owner. The value is only copied when the setting is non-empty, so an
            // empty setting leaves the field as sent.
            if (IsServiceCreate)
            {
                if (string.IsNullOrEmpty(this._processOrder.ORDER_FROM_SC) &&
                   !string.IsNullOrEmpty(_cacheSysSetting.GetSettingValue("SYS-10040", this._processOrder.OWNER_ID)))
                {
                    this._processOrder.ORDER_FROM_SC = _cacheSysSetting.GetSettingValue("SYS-10040", this._processOrder.OWNER_ID);
                }
            }
            // The lock manager is obtained outside the try so that the finally block can dispose
            // it whether creation succeeds or fails.
            var proxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("SaveShippingOrder");
            try
            {
                // The warehouse id and the expire time are set on the proxy before Init and Lock
                // use it.
                proxy.SetWhId(CommonMethod.GetWhGid(this._unity));
                proxy.SetExpireTime(600000);

                // Init receives the DTO mapped to the v_shipping_list view model, before any check
                // has changed the DTO.
                this.Init(WmsAutoMapper.Mapper.Map<ShippingOrderEditDTO, v_shipping_list>(_processOrder));
                #region   ANCHOR 根据唯一性字段加锁
                // Only non-service creation locks on unique fields. CheckUniqueFields is called
                // before the null or empty test, so it gets the list exactly as GetUniqueFields
                // returns it.
                if (!IsServiceCreate) //是否调用服务接口（唯一性字段加锁）
                {
                    List<string> uniqueFields = GetUniqueFields();
                    CheckUniqueFields(uniqueFields);
                    if (uniqueFields != null && uniqueFields.Any())
                    {
                        _uniqueKey = CommonMethod.GenerateUniqueKey<ShippingOrderEditDTO>(this._processOrder, uniqueFields.ToArray());
                        // A generated key that is empty, whitespace, or made only of '|'
                        // characters takes no lock, and creation goes on unlocked.
                        if (!string.IsNullOrWhiteSpace(_uniqueKey.Replace("|", "")))
                        {
                            // The lock is taken inside the outer try, so the finally block's
                            // Dispose runs after any later failure as well.
                            proxy.Init(_uniqueKey + "", null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes, null, null);
                            proxy.Lock();
                        }
                    }
                }
                #endregion

                // The checks and defaults run in this order before any row model is built.
                // ownerOpSettingmodel is kept for later, because the process row and its step list
                // are built from it after the detail loop.
                CheckDuplicate();
                SetOrder();
                CheckOrderExist();
                _ownerInfo = _unity.Resolve<CacheOwnerInfo>();
                CheckOutboundId();
                owner_op_setting ownerOpSettingmodel = BuildOwnerOpSetting();
                CheckOwnerOpSetting(ownerOpSettingmodel);
                CheckSkuInv();
                SetDefaultValue();
                // NULLs are converted on the DTO first, so the four header models below map from
                // the converted values. Only orderModel is converted again after auto-fill.
                CommonMethod.ConvertNULL(_processOrder, true);
                #region 执行预定义在配置表中的任务
                // The header is split into four rows (order, transport, trade partner, UDF), each
                // mapped from the same DTO and then auto-filled separately.
                var orderModel = new shipping_order();
                WmsAutoMapper.Mapper.Map(_processOrder, orderModel);
                CommonMethod.AutoFillModelData(orderModel, _unity);
                CommonMethod.ConvertNULL(orderModel, true);
                var transportModel = new shipping_transport();
                WmsAutoMapper.Mapper.Map(_processOrder, transportModel);
                CommonMethod.AutoFillModelData(transportModel, _unity);
                var tradePartnerModel = new shipping_trade_partner();
                WmsAutoMapper.Mapper.Map(_processOrder, tradePartnerModel);
                CommonMethod.AutoFillModelData(tradePartnerModel, _unity);
                var udfModel = new shipping_udf();
                WmsAutoMapper.Mapper.Map(_processOrder, udfModel);
                CommonMethod.AutoFillModelData(udfModel, _unity);

                // BuildWayBillNO works on the mapped header. orderModel.WAYBILL_NO is read at
                // staging time to decide whether a waybill log entry is written.
                BuildWayBillNO(orderModel);

                // The repeat-line check runs on the lines as sent. InitBomDetail's result then
                // replaces the list, and the merge below groups that result.
                CheckRepeatSkuOrderDetail();
                _processOrder.ShippingOrderDetailList = InitBomDetail(_processOrder.ShippingOrderDetailList);
                if (_processOrder.ShippingOrderDetailList != null)
                {
                    // Lines with the same owner, SKU, pack, UOM and all 40 inventory attributes
                    // merge into one line. The quantities are summed and every other listed field
                    // comes from the first line of the group. Example: two lines with ACTUAL_QTY 3
                    // and 2 and prices 10 and 12 become one line with ACTUAL_QTY 5 and PRICE 10.
                    // ORDER_QTY, which the line checks and totals below read, is summed the same way.
                    // Fields not listed in the projection start at their defaults on the merged
                    // line.
                    _processOrder.ShippingOrderDetailList = _processOrder.ShippingOrderDetailList.GroupBy(m => new { m.OWNER_ID, m.SKU_ID, m.PACK_ID, m.UOM_SC, m.INV_ATTR_01, m.INV_ATTR_02, m.INV_ATTR_03, m.INV_ATTR_04, m.INV_ATTR_05, m.INV_ATTR_06, m.INV_ATTR_07, m.INV_ATTR_08, m.INV_ATTR_09, m.INV_ATTR_10, m.INV_ATTR_11, m.INV_ATTR_12, m.INV_ATTR_13, m.INV_ATTR_14, m.INV_ATTR_15, m.INV_ATTR_16, m.INV_ATTR_17, m.INV_ATTR_18, m.INV_ATTR_19, m.INV_ATTR_20, m.INV_ATTR_21, m.INV_ATTR_22, m.INV_ATTR_23, m.INV_ATTR_24, m.INV_ATTR_25, m.INV_ATTR_26, m.INV_ATTR_27, m.INV_ATTR_28, m.INV_ATTR_29, m.INV_ATTR_30, m.INV_ATTR_31, m.INV_ATTR_32, m.INV_ATTR_33, m.INV_ATTR_34, m.INV_ATTR_35, m.INV_ATTR_36, m.INV_ATTR_37, m.INV_ATTR_38, m.INV_ATTR_39, m.INV_ATTR_40 })
                                                                                     .Select(m => new ShippingOrderDetailEditDTO()
                                                                                     {
                                                                                         SKU_ID = m.First().SKU_ID,
                                                                                         SKU_OWNER_ID = m.First().SKU_OWNER_ID,
                                                                                         CONSIGNEE_SKU = m.First().CONSIGNEE_SKU,
                                                                                         EXTERNAL_SKU = m.First().EXTERNAL_SKU,
                                                                                         SKU_DESCR = m.First().SKU_DESCR,
                                                                                         SKU_PROPERTY = m.First().SKU_PROPERTY,
                                                                                         PACK_ID = m.First().PACK_ID,
                                                                                         UOM_SC = m.First().UOM_SC,
                                                                                         CASE_QTY = m.First().CASE_QTY,
                                                                                         ACTUAL_QTY = m.Sum(s => s.ACTUAL_QTY),
                                                                                         ORDER_QTY = m.Sum(s => s.ORDER_QTY),
                                                                                         ALLOCATED_QTY = m.Sum(s => s.ALLOCATED_QTY),
                                                                                         INV_ATTR_01 = m.First().INV_ATTR_01,
                                                                                         INV_ATTR_02 = m.First().INV_ATTR_02,
                                                                                         INV_ATTR_03 = m.First().INV_ATTR_03,
                                                                                         INV_ATTR_04 = m.First().INV_ATTR_04,
                                                                                         INV_ATTR_05 = m.First().INV_ATTR_05,
                                                                                         INV_ATTR_06 = m.First().INV_ATTR_06,
                                                                                         INV_ATTR_07 = m.First().INV_ATTR_07,
                                                                                         INV_ATTR_08 = m.First().INV_ATTR_08,
                                                                                         INV_ATTR_09 = m.First().INV_ATTR_09,
                                                                                         INV_ATTR_10 = m.First().INV_ATTR_10,
                                                                                         INV_ATTR_11 = m.First().INV_ATTR_11,
                                                                                         INV_ATTR_12 = m.First().INV_ATTR_12,
                                                                                         INV_ATTR_13 = m.First().INV_ATTR_13,
                                                                                         INV_ATTR_14 = m.First().INV_ATTR_14,
                                                                                         INV_ATTR_15 = m.First().INV_ATTR_15,
                                                                                         INV_ATTR_16 = m.First().INV_ATTR_16,
                                                                                         INV_ATTR_17 = m.First().INV_ATTR_17,
                                                                                         INV_ATTR_18 = m.First().INV_ATTR_18,
                                                                                         INV_ATTR_19 = m.First().INV_ATTR_19,
                                                                                         INV_ATTR_20 = m.First().INV_ATTR_20,
                                                                                         INV_ATTR_21 = m.First().INV_ATTR_21,
                                                                                         INV_ATTR_22 = m.First().INV_ATTR_22,
                                                                                         INV_ATTR_23 = m.First().INV_ATTR_23,
                                                                                         INV_ATTR_24 = m.First().INV_ATTR_24,
                                                                                         INV_ATTR_25 = m.First().INV_ATTR_25,
                                                                                         INV_ATTR_26 = m.First().INV_ATTR_26,
                                                                                         INV_ATTR_27 = m.First().INV_ATTR_27,
                                                                                         INV_ATTR_28 = m.First().INV_ATTR_28,
                                                                                         INV_ATTR_29 = m.First().INV_ATTR_29,
                                                                                         INV_ATTR_30 = m.First().INV_ATTR_30,
                                                                                         INV_ATTR_31 = m.First().INV_ATTR_31,
                                                                                         INV_ATTR_32 = m.First().INV_ATTR_32,
                                                                                         INV_ATTR_33 = m.First().INV_ATTR_33,
                                                                                         INV_ATTR_34 = m.First().INV_ATTR_34,
                                                                                         INV_ATTR_35 = m.First().INV_ATTR_35,
                                                                                         INV_ATTR_36 = m.First().INV_ATTR_36,
                                                                                         INV_ATTR_37 = m.First().INV_ATTR_37,
                                                                                         INV_ATTR_38 = m.First().INV_ATTR_38,
                                                                                         INV_ATTR_39 = m.First().INV_ATTR_39,
                                                                                         INV_ATTR_40 = m.First().INV_ATTR_40,
                                                                                         PRICE = m.First().PRICE,
                                                                                         SKU_AMOUNT = m.First().SKU_AMOUNT,
                                                                                         UDF_01 = m.First().UDF_01,
                                                                                         UDF_02 = m.First().UDF_02,
                                                                                         UDF_03 = m.First().UDF_03,
                                                                                         UDF_04 = m.First().UDF_04,
                                                                                         UDF_05 = m.First().UDF_05
                                                                                     }).ToList();
                }
                // PACK_IDs that are null or empty are left out of the pack registration. SKU ids
                // are distinct. Both are loaded once for the whole order, ahead of the per-line
                // loop.
                var packIds = _processOrder.ShippingOrderDetailList.Where(n => !string.IsNullOrEmpty(n.PACK_ID)).Select(s => s.PACK_ID).Distinct().ToList();
                var skuIds = _processOrder.ShippingOrderDetailList.Select(s => s.SKU_ID).Distinct().ToArray();
                _unity.Resolve<DataDefaultRuleOutboundDetailProcessor>();
                // SKU, rule and UDF data are cached under the header's SKU_OWNER_ID, not each
                // line's own owner.
                _ownerInfo.AddSkus(_processOrder.SKU_OWNER_ID, skuIds);
                _ownerInfo.AddSkuRules(_processOrder.SKU_OWNER_ID, skuIds);
                _ownerInfo.AddSkuUdfs(_processOrder.SKU_OWNER_ID, skuIds);
                skuPackService.Register2(packIds);
                // SetMaxOrderLineId gives the starting _maxLineId, and the loop numbers lines from
                // it. Example: a start of 0 with three merged lines gives LINE_IDs 1, 2 and 3.
                SetMaxOrderLineId();
                // Lines receive the header's SKU_OWNER_ID here, before the loop's defaults and
                // checks read them.
                FullSkuOwnerId(_processOrder.ShippingOrderDetailList, this._processOrder.SKU_OWNER_ID);

                var detailModels = new List<shipping_order_detail>();
                var detailLotModels = new List<shipping_detail_lot>();
                var detailUdfModels = new List<shipping_detail_udf>();
                // For each merged line the steps are: defaults, SKU check, detail values, then
                // order id and line number. Only after that is the line mapped into its detail,
                // lot and UDF rows, so each row carries the final values.
                foreach (var detail in _processOrder.ShippingOrderDetailList)
                {
                    SetDefaultValue(detail, _processOrder);
                    CheckSku(detail);
                    SetDetailValue(detail);
                    detail.SHIPPING_ORDER_ID = _processOrder.SHIPPING_ORDER_ID;
                    // Each line gets the previous number plus one, and _maxLineId follows it. The
                    // counter therefore stays valid across the whole loop.
                    detail.LINE_ID = decimal.Add(_maxLineId, 1);
                    _maxLineId = detail.LINE_ID;
                    var detailModel = new shipping_order_detail();
                    WmsAutoMapper.Mapper.Map(detail, detailModel);
                    CommonMethod.AutoFillModelData(detailModel, _unity);
                    CommonMethod.ConvertNULL(detailModel, true);
                    detailModels.Add(detailModel);
                    var detailLot = new shipping_detail_lot();
                    WmsAutoMapper.Mapper.Map(detail, detailLot);
                    // Lot defaults for type "OT" read SKU_OWNER_ID, OWNER_ID and SKU_ID from
                    // detailModel, so detailModel must already be mapped and auto-filled.
                    CommonMethod.SetLotAttrDefault2(_unity, detailLot, "OT", detailModel.SKU_OWNER_ID, detailModel.OWNER_ID, detailModel.SKU_ID);
                    CommonMethod.AutoFillModelData(detailLot, _unity);
                    detailLotModels.Add(detailLot);
                    var detailUdf = new shipping_detail_udf();
                    WmsAutoMapper.Mapper.Map(detail, detailUdf);
                    CommonMethod.AutoFillModelData(detailUdf, _unity);
                    detailUdfModels.Add(detailUdf);
                    // orderModel and each new detail row are passed in with "insert". This happens
                    // before orderModel is staged for insert, so anything the call writes onto the
                    // header is included in that insert.
                    _outboundInfoService.UpdateShippingOrderTotalQTY(_unity, orderModel, null, detailModel, "insert", _cacheSysSetting);
                    _outboundInfoService.SaveLotAttrConstraint(detail, _unity);
                }

                // ANCHOR 新增关联设备信息
                var equipments = new List<shipping_equipment_detail>();
                // Equipment rows are generated only for a non-empty list and are tied to the
                // order's SHIPPING_ORDER_ID.
                if (_processOrder.EquipmentDetailList != null && _processOrder.EquipmentDetailList.Count > 0)
                {
                    equipments = GenerateShippingEquimentDetails(_processOrder.SHIPPING_ORDER_ID, _processOrder.EquipmentDetailList);
                }
                // The process row copies the step flags from the owner operation setting. An empty
                // or null IS_WAVE_AFTER_ALLOCATE is stored as "N".
                var processModel = new shipping_process()
                {
                    WH_ID = orderModel.WH_ID,
                    ORDER_ID = orderModel.SHIPPING_ORDER_ID,
                    IS_ORDER_HANDOVER = ownerOpSettingmodel.IS_HANDOVER,
                    IS_ORDER_REVIEW = ownerOpSettingmodel.IS_REVIEW,
                    IS_ORDER_LOADING = ownerOpSettingmodel.IS_LOADING,
                    IS_ORDER_STOCKUP = ownerOpSettingmodel.IS_STOCKUP,
                    IS_ORDER_WAVE = ownerOpSettingmodel.IS_WAVE,
                    IS_ORDER_WAVE_AFTER_ALLOCATE = string.IsNullOrEmpty(ownerOpSettingmodel.IS_WAVE_AFTER_ALLOCATE) ? "N" : ownerOpSettingmodel.IS_WAVE_AFTER_ALLOCATE,
                    IS_ORDER_WEIGHT = ownerOpSettingmodel.IS_WEIGHT,
                    OOPS_GUID = ownerOpSettingmodel.OOPS_GUID
                };
                CommonMethod.AutoFillModelData(processModel, _unity);
                // Codes from the ExecuteOpStep system code dictionary override the step
                // descriptions taken from the setting list.
                var processDic = CommonMethod.GetSysCodeDictonary("ExecuteOpStep", _unity);
                var processListModels = new List<shipping_process_list>();

                // One process-list row is made for each step configured under the setting's
                // OOPS_GUID, and each row gets a new GUID.
                foreach (var opsListModel in _crud.GetByQuery<owner_op_setting_list>(n => n.OOPS_GUID == ownerOpSettingmodel.OOPS_GUID))
                {
                    var processlistModel = new shipping_process_list
                    {
                        GUID = CommonMethod.GenerateGUID(),
                        WH_ID = orderModel.WH_ID,
                        ORDER_ID = orderModel.SHIPPING_ORDER_ID,
                        SEQ_NO = opsListModel.SEQ_NO,
                        EXECUTE_OPSTEP_SC = opsListModel.EXECUTE_STEP_SC,
                        EXECUTE_OPSTEP_DESCR = opsListModel.EXECUTE_STEP_DESCR
                    };
                    // The step that matches the New status is marked Complete at once, with begin
                    // and end times set to now, because the order is being created in that status.
                    if (opsListModel.EXECUTE_STEP_SC.Equals(OrderStatus.New))
                    {
                        processlistModel.PROCESS_STATUS = ProcessStatus.Complete;
                        processlistModel.EXECUTE_B_DATE = DateTime.Now;
                        processlistModel.EXECUTE_E_DATE = DateTime.Now;
                    }
                    // The description from the setting list is kept unless the dictionary has an
                    // entry for the step code.
                    if (processDic.ContainsKey(processlistModel.EXECUTE_OPSTEP_SC.ToString()))
                    {
                        processlistModel.EXECUTE_OPSTEP_DESCR = processDic[processlistModel.EXECUTE_OPSTEP_SC.ToString()];
                    }
                    CommonMethod.AutoFillModelData(processlistModel, _unity);
                    processListModels.Add(processlistModel);
                }

                // The operation flow value is derived from the order id, the setting's flow and
                // the step rows just built, with type "OT".
                processModel.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(orderModel.SHIPPING_ORDER_ID, ownerOpSettingmodel.ORDER_OPERATION_FLOW, processListModels, "OT", true);
                try
                {
                    // The four header rows and the process rows are always staged. Detail, lot and
                    // UDF lists are staged only when non-empty, so a header-only order adds no
                    // line rows.
                    _unitOfWorkWrap.Insert(orderModel);
                    _unitOfWorkWrap.Insert(transportModel);
                    _unitOfWorkWrap.Insert(tradePartnerModel);
                    _unitOfWorkWrap.Insert(udfModel);
                    _unitOfWorkWrap.Insert(processModel);
                    _unitOfWorkWrap.Insert(processListModels);
                    if (detailModels.Any())
                    {
                        _unitOfWorkWrap.Insert(detailModels);
                    }
                    if (detailLotModels.Any())
                    {
                        _unitOfWorkWrap.Insert(detailLotModels);
                    }
                    if (detailUdfModels.Any())
                    {
                        _unitOfWorkWrap.Insert(detailUdfModels);
                    }
                    // Staged together with the rows, this call writes the creation log entry for
                    // the order.
                    _commonMethod.ShippingOrderOperationNew(orderModel.SHIPPING_ORDER_ID, string.Empty, "ReviewService_000002", string.Empty, "OutboundInfoService_000021", _unity, _unitofWork, null, null, "SHIPPING_ORDER", _unitOfWorkWrap);
                    // A waybill log entry is added only when the header ended up with a non-empty
                    // WAYBILL_NO.
                    if (!string.IsNullOrEmpty(orderModel.WAYBILL_NO))
                    {
                        _commonMethod.ShippingOrderOperationNew(orderModel.SHIPPING_ORDER_ID, string.Empty, "OutboundInfoService_000019", "{1}" + orderModel.WAYBILL_NO, "OutboundInfoService_000020", _unity, _unitofWork, null, null, "SHIPPING_ORDER", _unitOfWorkWrap);
                    }

                    if (equipments.Any())
                    {
                        // Equipment rows are added straight to the data context rather than
                        // through _unitOfWorkWrap, followed by their own log entry.
                        _unitofWork.DataContext.shipping_equipment_detail.AddRange(equipments);
                        _commonMethod.ShippingOrderOperationNew(_processOrder.SHIPPING_ORDER_ID, string.Empty, "OutboundInfoService_000032", string.Empty, "OutboundInfoService_000050", _unity, _unitofWork, null, null, "SHIPPING_ORDER", _unitOfWorkWrap);
                    }
                    // The staged detail rows are kept on the instance along with the lot rows.
                    shippingOrderDetails = detailModels;
                    // The lot lines created with them (ShippingDetailLots), as the details are kept.
                    shippingDetailLots = detailLotModels;
                    // CheckTimeOut runs before Commit. A failure here goes to the catch, which
                    // resets the staged inserts.
                    CheckTimeOut();
                    // CompleteAction is assigned before Commit. CreateOrderSendMessage reads the
                    // merged line list from _processOrder.
                    CompleteAction = CreateOrderSendMessage;

                    // With no lines, the related-data build receives null for the detail, lot and
                    // UDF lists instead of empty lists.
                    if (_processOrder.ShippingOrderDetailList.Count == 0)
                    {
                        BuildShippingRelatedData(orderModel, processModel, processListModels, tradePartnerModel,
                            transportModel, udfModel, null, null, null);
                    }
                    else
                    {
                        BuildShippingRelatedData(orderModel, processModel, processListModels, tradePartnerModel,
                            transportModel, udfModel, detailModels, detailLotModels, detailUdfModels);
                    }

                    // Commit sits inside the inner try, so a failed commit also resets
                    // _unitOfWorkWrap and is rethrown as a BusinessException.
                    Commit();
                }
                catch (Exception ex)
                {
                    // Reset drops the staged inserts before the error is logged and rethrown.
                    _unitOfWorkWrap.Reset();
                    LogEx.LogError(ex);
                    throw new BusinessException(ex.Message);
                }
                #endregion
            }
            finally
            {
                // The null-conditional Dispose releases the lock manager on every exit path,
                // including after the catch rethrows.
                proxy?.Dispose();
            }
            return _processOrder.SHIPPING_ORDER_ID;
        }

        // ANCHOR 出库单创建后的发送消息
        private void CreateOrderSendMessage()
        {
            // The inventory change message carries the distinct SKU ids of the merged lines along
            // with the lines themselves.
            CommonMethod.SendInvChangeMessage(_processOrder.ShippingOrderDetailList.Select(d => d.SKU_ID).Distinct().ToList(),
                                "OrderSave", _processOrder.ShippingOrderDetailList.Select(d => (object)d).ToList());
            // The appointment message is sent with true here, and with false from the edit
            // variant.
            _commonMethod.SendShippingOrderAppointmentMessage(_processOrder, LoginUser, UserSSID, true);

            // The event log is written inside ScopedTask.Run with the order serialized to JSON and
            // its SHIPPING_ORDER_ID passed twice.
            ScopedTask.Run(taskUnity =>
            {
                MessageTool.SaveEventLog(
                    "WMS",
                    C.R("出库单新建"),
                    _processOrder.JsonSerializer(),
                    LoginUser,
                    UserSSID,
                    null,
                    null,
                    _processOrder?.SHIPPING_ORDER_ID,
                    _processOrder?.SHIPPING_ORDER_ID);
            });
        }
        // ANCHOR 出库单编辑后的发送消息
        private void EditOrderSendMessage()
        {

            // Sends the same inventory change message as the create variant, built from the
            // current line list.
            CommonMethod.SendInvChangeMessage(_processOrder.ShippingOrderDetailList.Select(d => d.SKU_ID).Distinct().ToList(),
                                "OrderSave", _processOrder.ShippingOrderDetailList.Select(d => (object)d).ToList());
            _commonMethod.SendShippingOrderAppointmentMessage(_processOrder, LoginUser, UserSSID, false);
            // Unlike the create variant, the edit event log passes no order ids.
            ScopedTask.Run(taskUnity =>
            {
                MessageTool.SaveEventLog(
                    "WMS",
                    C.R("出库单编辑"),
                    _processOrder.JsonSerializer(),
                    LoginUser,
                    UserSSID);
            });
        }

        // ANCHOR 校验是否跨大属性修改
        private void CheckSkuProperty(shipping_order_detail detailModel, ShippingOrderDetailEditDTO detail)
        {
            // The SkuProperty code list is read only while switch SYS-Sony-10001 is on for the
            // order's SKU owner.
            bool isSkuPropertySwitch = _cacheSysSetting.IsSettingSwitchOn("SYS-Sony-10001", _processOrder.SKU_OWNER_ID); //获取是否开启跨大属性修改的开关
            List<lot_attribute_code> lacList = new List<lot_attribute_code>();
            if (isSkuPropertySwitch)
            {
                lacList = _crud.GetByQuery<lot_attribute_code>(n => n.GROUP_ID == "SkuProperty");
            }
            // The rule applies only when the stored SKU_PROPERTY is non-empty and the new value
            // differs. An empty stored value can be changed freely.
            if (isSkuPropertySwitch && !string.IsNullOrEmpty(detailModel.SKU_PROPERTY) && detailModel.SKU_PROPERTY != detail.SKU_PROPERTY)
            {
                var beforLac = lacList.FirstOrDefault(n => n.CODE_ID == detailModel.SKU_PROPERTY);
                var afterLac = lacList.FirstOrDefault(n => n.CODE_ID == detail.SKU_PROPERTY);
                // A change passes only when both codes exist and share the same non-empty
                // LAC_UDF2. Example: from A to B where both have LAC_UDF2 "X" passes. A new code
                // with a different LAC_UDF2, no LAC_UDF2, or no entry at all throws.
                if (beforLac == null || afterLac == null || string.IsNullOrEmpty(beforLac.LAC_UDF2) || string.IsNullOrEmpty(afterLac.LAC_UDF2) || afterLac.LAC_UDF2 != beforLac.LAC_UDF2)
                {
                    throw new BusinessException(C.R("不允许跨大属性修改"));
                }
            }
        }

        // ANCHOR 成功获取表单的特殊控制字段的修改权限判断
        private void CheckEditControl(shipping_order_detail detailModel, shipping_detail_lot detailLot, shipping_detail_udf detailUdf, ShippingOrderDetailEditDTO detail)
        {
            // The stored state is rebuilt as a DTO from the detail row, then the lot and UDF rows
            // when present. Each later map overwrites any field that an earlier one set.
            var clientDetail = new ShippingOrderDetailEditDTO();
            WmsAutoMapper.Mapper.Map(detailModel, clientDetail);
            if (detailLot != null)
            {
                WmsAutoMapper.Mapper.Map(detailLot, clientDetail);
            }
            if (detailUdf != null)
            {
                WmsAutoMapper.Mapper.Map(detailUdf, clientDetail);
            }
            // Order type and source come from _processOrder unless they are empty there. In that
            // case they fall back to the order field.
            string orderType = string.IsNullOrEmpty(_processOrder?.ORDER_TYPE_SC) ? order.ORDER_TYPE_SC : _processOrder.ORDER_TYPE_SC;
            string orderFrom = string.IsNullOrEmpty(_processOrder?.ORDER_FROM_SC) ? order.ORDER_FROM_SC : _processOrder.ORDER_FROM_SC;
            // The stored-state DTO is compared against the incoming line under the Detail
            // edit-control scope.
            _outboundInfoService.CheckEditControl(_unity, detailModel.SKU_OWNER_ID, orderType, orderFrom, EnumEditControl.Detail, clientDetail, detail, false);
        }

        // ANCHOR 禁止修改已经生成波次的出库单
        private void CheckDetailStatus(shipping_order_detail detailModel)
        {
            // When an operation with IsNoCheckDetailStatus is set, the status check is skipped
            // entirely.
            if (operation != null && operation.IsNoCheckDetailStatus)
            {
                return;
            }
            // Otherwise only lines still in the New status can be changed.
            if (detailModel.ORDER_STATUS_SC != OrderStatus.New)
            {
                throw new BusinessException(C.R("OutboundInfoService_000047"));
            }
        }

        // ANCHOR 是否能够新增明细：状态为预分配/已分配/部分捡货/已捡货状态，则不允许后续新增明细
        private void CanAddDetail(string ownerId, shipping_order orderModel)
        {
            // Setting SYS-10033 is read for _processOrder.OWNER_ID. A null, empty or blank value
            // skips the first check.
            var statusSys0025 = _cacheSysSetting.Get(_processOrder.OWNER_ID, "SYS-10033")?.VALUE;
            if (statusSys0025 != null && !string.IsNullOrEmpty(statusSys0025.Trim()))
            {
                // The setting is split on commas, and only entries that parse to one of the four
                // listed statuses are kept. Every entry goes through int.Parse, so a non-numeric
                // entry throws a FormatException. The order is rejected when its status is neither
                // New nor among the kept entries.
                if (!statusSys0025.Trim().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Where(w => new int[] { OrderStatus.PartAllocated, OrderStatus.Allocated, OrderStatus.PartPicked, OrderStatus.Picked }.Contains(int.Parse(w))).Select(s => int.Parse(s)).ToList().Contains(orderModel.ORDER_STATUS_SC) && orderModel.ORDER_STATUS_SC != OrderStatus.New)
                {
                    throw new BusinessException(orderModel.SHIPPING_ORDER_ID + C.R("OutboundInfoService_000046"));
                }
            }
            // Any status other than New is rejected here, with the same message as the setting
            // check.
            if (orderModel.ORDER_STATUS_SC != OrderStatus.New)
            {
                throw new BusinessException(orderModel.SHIPPING_ORDER_ID + C.R("OutboundInfoService_000046"));
            }
        }
    }
}
