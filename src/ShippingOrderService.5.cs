/*
 * Adds, splits and deletes lines of a shipping order already loaded into this service, and keeps
 * the order's quantity totals, SKU count, process steps and status in line with the change. Split
 * builds a copy of a line at the split quantity and passes it through CreateOrderDetailsNew with
 * the order-flow and status checks switched off, then reduces the source line. Adding and deleting
 * both end in UpdateOrder, which reads the isForward flag set by its caller to choose insert or
 * delete bookkeeping. UpdateOrder runs UpdateOrderProcess before UpdateOrderStatus, so the status
 * step can see process steps that were just completed. The checks that run before a line is saved
 * throw BusinessException, and they share instance state such as order, relatedData,
 * skuPackService and the stock groups cleared by Reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.WebUI;
using StringHelper = SCM.WMS7.Service.Common.StringHelper;
using Quantum;
using System.Linq.Expressions;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model.ModelTypeConfigration;
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service
{ 
    public partial class ShippingOrderService : IShippingOrderService
    {
        /// <summary>
        /// Moves splitQty off a stored line onto a new line, optionally with another SKU and UDF
        /// values, and returns the new line. CreateOrderDetailsNew raises the order total for the
        /// new line, and the "delete" update below lowers it again, because the quantity only moves
        /// between lines. Example: splitting 4 off a line of 10 leaves 6 on the old line and 4 on
        /// the new one, and the order total stays the same.
        /// </summary>
        public shipping_order_detail Split(shipping_order_detail detail, decimal splitQty, string skuId = null,UDFSettingDTO udfSetting=null)
        {
            isNonRefreshRelatedData = true;
            // Throws before anything is built. A splitQty equal to the line's available quantity
            // passes; only a larger one is refused.
            CheckSplitQty(detail, splitQty);
            ShippingOrderDetailEditDTO detailDto = relatedData.BuildOrderDetailDTONew(detail.LINE_ID);
            // ORDER_QTY is set before ChangeSku because ChangeSku prices the line from this
            // quantity.
            detailDto.ORDER_QTY = splitQty;
            if (!string.IsNullOrEmpty(skuId))
            {
                ChangeSku(detailDto, skuId);
            }

            // The current values of both Operation flags are kept so they can be put back once the
            // new line exists.
            var tempData = new { Operation.IsCheckOrderFlow, Operation.IsNoCheckOrderStatus };
            if (udfSetting != null)
            {
                detailDto.Extend(udfSetting, "SOD_");
            }
            // The split line belongs to an order that may already be past New, so the inner create
            // skips the flow check and the status whitelist. A Closed order is still refused.
            Operation.IsCheckOrderFlow = false;
            Operation.IsNoCheckOrderStatus = true;

            CreateOrderDetailsNew(new List<ShippingOrderDetailEditDTO> { detailDto });

            // this.detail is the new line, which CreateOrderDetailsNew left there.
            _outboundInfoService.UpdateShippingOrderTotalQTY(_unity, relatedData.GetOrder(), null, this.detail, "delete", _cacheSysSetting);
            detail.ORDER_QTY -= splitQty;
            // The flags are restored only on this path; they are not restored when an exception is
            // thrown above.
            Operation.IsCheckOrderFlow = tempData.IsCheckOrderFlow;
            Operation.IsNoCheckOrderStatus = tempData.IsNoCheckOrderStatus;
            return this.detail;
        }

        /// <summary>
        /// 新增明细 to the order registered through Init(orderId): the order's status and flow are
        /// checked, each line is defaulted, checked and numbered after the largest line as
        /// CreateOrder does, saved with its lot and UDF rows, and the order totals, SKU count and
        /// status are brought up to date (UpdateOrder). The last new line is left in detail.
        /// </summary>
        public void CreateOrderDetailsNew(List<ShippingOrderDetailEditDTO> orderDetail)
        {
            CheckExist();
            // isForward = true makes UpdateOrder do insert bookkeeping, reopen process steps and
            // step a full status back.
            isForward = true;
            this._processOrder = WmsAutoMapper.Mapper.Map<shipping_order, ShippingOrderEditDTO>(order);
            this._processOrder.ShippingOrderDetailList = orderDetail;
            // Clears the cached existing details and the stock groups, so the checks for this
            // batch do not reuse earlier figures.
            this._existOrderDetails = null;
            Reset();
            RegisterSysSetting();
            CheckOrderStatus();
            CheckOrderFlow();
            CheckRepeatSkuExist(orderDetail);
            FullSkuOwnerId(orderDetail, this._processOrder.SKU_OWNER_ID);
            // Lines added earlier by this service may not be in the stored details yet.
            var lastLineId = _maxLineId;
            SetMaxOrderLineId();
            _maxLineId = Math.Max(_maxLineId, lastLineId);

            var newDetails = new List<shipping_order_detail>();
            foreach (var detailDto in orderDetail)
            {
                // For each line, the order of steps is: defaults, then SKU, vendor and pack
                // checks, then the stock check. The first failure throws and stops the batch
                // part-way.
                SetDefaultValue(detailDto, _processOrder);
                CheckSkuExist(detailDto);
                CheckSku(detailDto);
                CheckVendorExist(detailDto);
                CheckPackExist(detailDto);
                SetDetailValue(detailDto);
                // A null model means the full ORDER_QTY is checked and taken from InvSkuGroup, so
                // later lines with the same SKU in this batch see less stock.
                CheckSkuInv(detailDto, null);
                detailDto.SHIPPING_ORDER_ID = order.SHIPPING_ORDER_ID;
                // Lines are numbered one after another. With a maximum of 5 and two DTOs, they get
                // 6 and 7.
                detailDto.LINE_ID = decimal.Add(_maxLineId, 1);
                _maxLineId = detailDto.LINE_ID;

                var detailModel = new shipping_order_detail();
                WmsAutoMapper.Mapper.Map(detailDto, detailModel);
                CommonMethod.AutoFillModelData(detailModel, _unity);
                CommonMethod.ConvertNULL(detailModel, true);
                CheckOrderDetailControlSetting(detailModel);
                var detailLot = new shipping_detail_lot();
                WmsAutoMapper.Mapper.Map(detailDto, detailLot);
                // Lot attributes are defaulted for the "OT" type from the line's owners and SKU
                // before the lot row is filled.
                CommonMethod.SetLotAttrDefault2(_unity, detailLot, "OT", detailModel.SKU_OWNER_ID, detailModel.OWNER_ID, detailModel.SKU_ID);
                CommonMethod.AutoFillModelData(detailLot, _unity);
                var detailUdf = new shipping_detail_udf();
                WmsAutoMapper.Mapper.Map(detailDto, detailUdf);
                CommonMethod.AutoFillModelData(detailUdf, _unity);
                _unitOfWorkWrap.Insert(new List<shipping_order_detail> { detailModel });
                _unitOfWorkWrap.Insert(new List<shipping_detail_lot> { detailLot });
                _unitOfWorkWrap.Insert(new List<shipping_detail_udf> { detailUdf });
                _outboundInfoService.SaveLotAttrConstraint(detailDto, _unity);
                newDetails.Add(detailModel);
                this.detail = detailModel;
            }
            // An empty list inserts nothing and leaves totals, SKU count and status untouched.
            if (newDetails.Count > 0)
            {
                UpdateOrder(newDetails.ToArray());
            }
        }

        /// <summary>
        /// 新增明细: the same work as CreateOrderDetailsNew (the SKU count follows IsNewVersion in UpdateOrder).
        /// </summary>
        public void CreateOrderDetail(List<ShippingOrderDetailEditDTO> orderDetail)
        {
            CreateOrderDetailsNew(orderDetail);
        }

        /// <summary>
        /// 删除一个明细 of the order registered through Init(orderId): only an open line (New, not
        /// stocked up, nothing preallocated) of an editable order; its lot and UDF rows go with it
        /// and the order totals, SKU count and status are brought up to date (UpdateOrder).
        /// </summary>
        public void DeleteDetail(shipping_order_detail detail)
        {
            CheckExist();
            // isForward = false makes UpdateOrder subtract the line and lets finished stages be
            // completed.
            isForward = false;
            RegisterSysSetting();
            CheckOrderStatus();
            // Throws unless the line is New, not stocked up and has nothing preallocated, so a
            // line already in work is never removed.
            CheckOrderDetailOpen(detail);
            this.detail = detail;
            // The lot and UDF rows may be missing; only those found are deleted.
            var detailLot = relatedData.GetDetailLot(detail.LINE_ID);
            if (detailLot != null)
            {
                _crud.Delete(detailLot);
            }
            var detailUdf = relatedData.GetDetailUdf(detail.LINE_ID);
            if (detailUdf != null)
            {
                _crud.Delete(detailUdf);
            }
            _crud.Delete(detail);
            // The deleted line is passed on so that its quantity leaves the totals and its LINE_ID
            // leaves the SKU count.
            UpdateOrder(detail);
        }

        public void SetSkuInfo(ShippingOrderDetailEditDTO detailDto)
        {
            ChangeSku(detailDto, detailDto.SKU_ID);
        }

        /// <summary>
        /// SKU_ID is set even when the SKU is not found; in that case every other field is left as
        /// it was. The owner falls back to OWNER_ID only when SKU_OWNER_ID is null.
        /// </summary>
        private void ChangeSku(ShippingOrderDetailEditDTO detailDto, string skuId)
        {
            detailDto.SKU_ID = skuId;
            var sku = _ownerInfo.GetSku(detailDto.SKU_OWNER_ID??detailDto.OWNER_ID, skuId, false);
            if (sku == null)
            {
                return;
            }

            detailDto.SKU_NAME = sku.SKU_NAME;
            detailDto.PACK_ID = sku.PACK_ID;
            skuPackService.Init(detailDto.PACK_ID);
            // Both UOM fields take the pack's EA unit, so any unit chosen earlier is replaced.
            detailDto.UOM_ID = skuPackService.EAPack.UOM_ID;
            detailDto.EA_UOM_ID = skuPackService.EAPack.UOM_ID;
            detailDto.LENGTH = sku.LENGTH;
            detailDto.WIDTH = sku.WIDTH;
            detailDto.HEIGHT = sku.HEIGHT;
            detailDto.VOLUME = sku.VOLUME;
            detailDto.GROSS_WGT = sku.GROSS_WGT;
            detailDto.NET_WGT = sku.NET_WGT;

            sku_rule skuRuleData = _ownerInfo.GetSkuRule(detailDto.SKU_OWNER_ID ?? detailDto.OWNER_ID, skuId);

            // The line's UNIT_PRICE is set to SALE_PRICE multiplied by ORDER_QTY. Example: a price
            // of 2.5 and a quantity of 4 give 10.
            detailDto.UNIT_PRICE = skuRuleData.SALE_PRICE * detailDto.ORDER_QTY;
        }

        private void CheckSplitQty(shipping_order_detail detail, decimal splitQty)
        {
            if (splitQty > detail.GetOrderAvailableQty())
            {
                throw new BusinessException(string.Format("{0}[{1}]{2}[{3}]拆分数量[{4}]超过可最大拆分数量[{5}]".R(), "SHIPPING_ORDER_ID".R(), detail.SHIPPING_ORDER_ID,
                    "LINE_ID".R(), detail.LINE_ID, splitQty, detail.GetOrderAvailableQty() - 1));
            }
        }

        private void CheckOrderDetailControlSetting(shipping_order_detail detail)
        {
            // The edit-control check for detail save uses the line's owner with the order's type
            // and source codes.
            _outboundInfoService.CheckEditControl(_unity, detail.OWNER_ID, order.ORDER_TYPE_SC,
                order.ORDER_FROM_SC, EnumEditControl.明細保存, null, null, false);
        }


        private void UpdateOrder(params  shipping_order_detail[] newDetails)
        {
            string mark = isForward ? "insert" : "delete";

            foreach (var detail in newDetails)
            {
                _outboundInfoService.UpdateShippingOrderTotalQTY(_unity, relatedData.GetOrder(), null, detail, mark, _cacheSysSetting);
            }

            int skuCount = 0;
            // New-version insert: the count is the distinct new SKUs plus the stored rows whose
            // SKUs are not among them. Example: stored A, B and new A, C give 2 + 1 = 3.
            if (IsNewVersion && isForward)
            {
                List<string> skuIds = newDetails.Select(s => s.SKU_ID).Distinct().ToList();
                skuCount = skuIds.Count;
                // With isCreateOrder set, the stored-row query is skipped and only the new lines'
                // SKUs are counted.
                if (!isCreateOrder)
                {
                    skuCount += GetSkuCount(skuIds);
                }
            }
            else
            {
                // In-memory path: stored lines plus added ones, or minus deleted LINE_IDs.
                // Example: stored lines A, B, B with the A line deleted give a count of 1.
                List<shipping_order_detail> currentDetails = relatedData.GetDetails().ToList();
                foreach (var detail in newDetails)
                {
                    if (isForward)
                    {
                        currentDetails.Add(detail);
                    }
                    else
                    {
                        currentDetails.RemoveAll(w => w.LINE_ID == detail.LINE_ID);
                    }
                }
                skuCount = currentDetails.Select(s => s.SKU_ID).Distinct().Count();
            }

            relatedData.GetOrder().SKU_COUNT = skuCount;
            // The process steps are updated first, because UpdateOrderStatus reads their
            // PROCESS_STATUS.
            UpdateOrderProcess();
            UpdateOrderStatus();
            new BaseService().AutoFillModelData(order);
        }
        private int GetSkuCount(List<string> newSkuIds)
        {
            // Counts the distinct SKU_IDs on this order's rows that are outside newSkuIds, so a
            // SKU that is both stored and new is counted once.
            return _crud.GetQueryableByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == relatedData.OrderId
                && !newSkuIds.Contains(n.SKU_ID), false).Select(n => n.SKU_ID).Distinct().Count();
        }

        private void UpdateOrderProcess()
        {
            // A New order has no started stage to reopen or complete.
            if (StructExtensions.IsIn(order.ORDER_STATUS_SC,OrderStatus.New))
            {
                return;
            }
            var statusIds = new[] { OrderStatus.Allocated, OrderStatus.Picked, OrderStatus.Shipped };
            if (isForward)
            {
                // An added line still has to pass through allocation, picking and shipping, so
                // those steps go back to Processing and lose their end time.
                foreach (var process in relatedData.GetAllProcess().Where(w => statusIds.Contains(w.EXECUTE_OPSTEP_SC)).ToList())
                {
                    process.PROCESS_STATUS = ProcessStatus.Processing;
                    process.EXECUTE_E_DATE = null;
                }
            }
            else
            {
                // The cascade stops at the first stage that any line still uses. Example: no
                // allocated quantity but some picked gives Allocated Complete, while Picked and
                // Shipped are left as they are.
                if (relatedData.GetDetails().Any(w => w.ALLOCATED_QTY > 0))
                {
                    return;
                }
                var process = relatedData.GetProcess(OrderStatus.Allocated);
                process.PROCESS_STATUS = ProcessStatus.Complete;
                process.EXECUTE_E_DATE = DateTime.Now;
                UpdateOperationFlowStatus(process);

                if (relatedData.GetDetails().Any(w => w.PICKED_QTY > 0))
                {
                    return;
                }
                process = relatedData.GetProcess(OrderStatus.Picked);
                process.PROCESS_STATUS = ProcessStatus.Complete;
                process.EXECUTE_E_DATE = DateTime.Now;
                UpdateOperationFlowStatus(process);

                if (relatedData.GetDetails().Any(w => w.SHIPPED_QTY > 0))
                {
                    return;
                }
                process = relatedData.GetProcess(OrderStatus.Shipped);
                process.PROCESS_STATUS = ProcessStatus.Complete;
                process.EXECUTE_E_DATE = DateTime.Now;
                UpdateOperationFlowStatus(process);
            }
        }


        private void UpdateOperationFlowStatus(shipping_process_list process)
        {
            shipping_process orderProcess = relatedData.GetOrderProcess();
            // The flow is rewritten only when it is stored as JSON; otherwise it is left
            // unchanged.
            if (orderProcess.ORDER_OPERATION_FLOW.IsJson())
            {
                orderProcess.ORDER_OPERATION_FLOW = CommonMethod.
                    JsonGenerateOperationFlowStatus(orderProcess.ORDER_OPERATION_FLOW, 
                    process.EXECUTE_OPSTEP_SC, process.PROCESS_STATUS);
            }
        }

        private void UpdateOrderStatus()
        {
            if (isForward)
            {
                var statusIds = new[] { OrderStatus.Allocated, OrderStatus.Picked, OrderStatus.Shipped };
                //订单已设置为部分状态
                if (StructExtensions.IsIn(order.ORDER_STATUS_SC, statusIds))
                {
                    // An order that was fully allocated, picked or shipped no longer covers the
                    // new line, so its status code is lowered by 5.
                    order.ORDER_STATUS_SC-=5;
                }
            }
            else
            {
                Dictionary<int, int> statusList = new Dictionary<int, int>
                {
                    {OrderStatus.PartAllocated,OrderStatus.Allocated},
                    {OrderStatus.PartPicked,OrderStatus.Picked},
                    {OrderStatus.PartShipped,OrderStatus.Shipped},
                };
                // A partial status is promoted only when the matching process step is Complete.
                // UpdateOrderProcess may have set that step just before.
                if (statusList.ContainsKey(order.ORDER_STATUS_SC) && relatedData.GetProcess(statusList[order.ORDER_STATUS_SC]).PROCESS_STATUS == ProcessStatus.Complete)
                {
                    order.ORDER_STATUS_SC = statusList[order.ORDER_STATUS_SC];
                }
            }
        }

        private void CheckOrderStatus()
        {
            // A Closed order is refused even when IsNoCheckOrderStatus is set, because this test
            // comes before the bypass.
            if (StructExtensions.IsIn(order.ORDER_STATUS_SC, OrderStatus.Closed, OrderStatus.Closed))
            {
                throw new BusinessException("Outbound_ShippingOrder_000015".R() + ":[" + order.SHIPPING_ORDER_ID + "]"
                    + "Outbound_001086".R());
            }
            if (operation !=null  && operation.IsNoCheckOrderStatus)
            {
                return;
            }
            // When SYS-10033 is missing or blank, only New is editable. Otherwise, comma-separated
            // codes among the six partial and full statuses are also allowed, and other entries
            // are ignored.
            string valueList= _cacheSysSetting.Get(order.OWNER_ID, "SYS-10033")?.VALUE;
            List<int> statusList = new List<int> { OrderStatus.New };
            if (valueList != null && !string.IsNullOrEmpty(valueList.Trim()))
            {
                int[] status = new[] { OrderStatus.PartAllocated, OrderStatus.Allocated, OrderStatus.PartPicked, OrderStatus.Picked, OrderStatus.PartShipped, OrderStatus.Shipped };
                valueList = valueList.Trim();
                statusList.AddRange(valueList.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.ToInt())
                    .Where(w=> status.Contains(w) && w>0).ToList());
            }
            // Used only in the error message; it is null when the code has no description.
            string statusDes = CacheMethod.GetSysCodeDetail("OrderStatus", _unity).FirstOrDefault(f=>f.SYS_CODE ==order.ORDER_STATUS_SC.ToString())?.SYS_CODE_DESCR_CH;
            if (!statusList.Contains(order.ORDER_STATUS_SC))
            {
                throw new BusinessException("Outbound_ShippingOrder_000015".R() + ":[" + order.SHIPPING_ORDER_ID + "],[" + statusDes.R() + "]" + "Outbound_001087".R());
            }
        }

        private void CheckOrderDetailOpen(shipping_order_detail detail)
        {
            if (!detail.ORDER_STATUS_SC.Equals(OrderStatus.New))
            {
                throw new BusinessException(string.Format("{0}," + "OutboundInfoService_000061".R(), detail.SHIPPING_ORDER_ID));
            }

            // A stocked-up line cannot be deleted even if it is still New.
            if (detail.STOCKUP_STATUS_SC != OrderStockupStatus.New)
            {
                throw new BusinessException(string.Format("{0}," + "明细行已备货不允许删除".R(), detail.SHIPPING_ORDER_ID));
            }

            if (detail.PREALLOCATED_QTY > 0)
            {
                throw new BusinessException(string.Format("{0},{1}" + "OutboundInfoService_000069".R(), detail.SHIPPING_ORDER_ID, detail.LINE_ID));
            }
        }

        private void CheckOrderFlow()
        {
            if (!Operation.IsCheckOrderFlow)
            {
                return;
            }
            var excuteProcess = new[] { OrderStatus.Cancelled, OrderStatus.Closed,OrderStatus.New, OrderStatus.Picked, OrderStatus.Allocated, OrderStatus.Shipped, OrderStatus.Wave };
            // Throws when any process step outside cancelled, closed, new, wave, allocation,
            // picking and shipping exists on the order.
            if (!StringHelper.IsEmpty(relatedData.GetAllProcess().Where(w => !excuteProcess.Contains(w.EXECUTE_OPSTEP_SC)).ToList()))
            {
                throw new BusinessException("Outbound_ShippingOrder_000015".R()+":["+order.SHIPPING_ORDER_ID+"]"+"Outbound_001089".R()+ "[{unProcess.Select(s => s.EXECUTE_OPSTEP_DESCR).Plain(null)}]" + "Outbound_001088".R());
            }
        }

        private void CheckSkuExist(ShippingOrderDetailEditDTO detail)
        {
            // Unlike ChangeSku, an empty SKU_OWNER_ID here also falls back to OWNER_ID.
            var owner = string.IsNullOrEmpty(detail.SKU_OWNER_ID) ? detail.OWNER_ID : detail.SKU_OWNER_ID;
            if (_ownerInfo.GetSku(owner, detail.SKU_ID, false) == null)
            {
                throw new BusinessException("货主".R() + "[" + owner + "]," + "货品".R() + "[" + detail.SKU_ID + "]" + "Outbound_000098".R());
            }
        }

        private void CheckVendorExist(ShippingOrderDetailEditDTO detail)
        {
            // A vendor is optional; only a given VENDOR_ID must exist.
            if (string.IsNullOrEmpty(detail.VENDOR_ID))
            {
                return;
            }
            if(_cacheParterData.GetVendor(detail.VENDOR_ID) == null)
            {
                throw new BusinessException("VENDOR_ID".R()+":"+ detail.VENDOR_ID + "TradePartner_000002".R());
            }
        }

        private void CheckPackExist(ShippingOrderDetailEditDTO detail)
        {
            //判断包装标识是否存在
            InitSkuPackData(detail);
            // There are three checks in order: the pack exists, it has an EA level, and either the
            // line's UOM or the EA unit resolves to a pack.
            if (!skuPackService.HasPack)
            {
                throw new BusinessException(detail.PACK_ID + "VAS_000253".R());
            }
            if (skuPackService.EAPack == null)
            {
                throw new BusinessException("OutboundInfoService_000041".R());
            }
            if ((skuPackService.GetPackByUom(detail.UOM_ID) == null) && (skuPackService.GetPackByUom(skuPackService.EAPack.UOM_ID)) == null)
            {
                throw new Exception("OutboundInfoService_000045".R());
            }
        }

        private void InitSkuPackData(ShippingOrderDetailEditDTO detail)
        {
            // The owner is taken from the order, not the line. When PACK_ID is empty, the SKU's
            // own pack is used.
            var owner = string.IsNullOrEmpty(order.SKU_OWNER_ID) ? order.OWNER_ID : order.SKU_OWNER_ID;
            var packId = string.IsNullOrEmpty(detail.PACK_ID) ? _ownerInfo.GetSku(owner, detail.SKU_ID, false).PACK_ID : detail.PACK_ID;
            
            skuPackService.Init(packId);
        }

        private void CheckRepeatSkuExist(List<ShippingOrderDetailEditDTO> orderDetails)
        {
            shipping_order order = this.relatedData.GetOrder();
            var owner = string.IsNullOrEmpty(order.SKU_OWNER_ID) ? order.OWNER_ID : order.SKU_OWNER_ID;
            // When SYS-10084 is off for the owner, a SKU may appear on several lines.
            if (_cacheSysSetting.IsSettingSwitchOn("SYS-10084", owner) == false)
            {
                return;
            }
            var messageValue = new System.Text.StringBuilder();
            var skuIds = orderDetails.Select(w => w.SKU_ID).Distinct().ToList();
            // Only stored lines are compared, so two new lines with the same SKU are not checked
            // against each other here.
            var repeated = relatedData.GetAllDetails().Where(w => skuIds.Contains(w.SKU_ID)).ToList();
            foreach (var detail in repeated)
            {
                // One message is added per stored line whose SKU matches, and all messages are
                // thrown together.
                messageValue.Append(string.Format("OutboundInfoService_000043".R(),"OutboundInfoService_000044".R(), detail.SKU_ID));
            }
            if (messageValue.Length > 0)
            {
                throw new BusinessException(messageValue.ToString());
            }
        }

        private void CheckTimeOut()
        {
            // 获取参数设定值
            decimal time = _cacheSysSetting.GetSettingDeciamlValue(_cacheSysSetting.GetSetting(_processOrder.SKU_OWNER_ID, "SYS-MIVETRO-10005", true));
            // A setting of 0 turns the time limit off.
            if (time == 0)
            {
                return;
            }
            // The limit is checked 10 seconds early. Example: with 60 seconds set, the call throws
            // once more than 50 seconds have passed since _sDate.
            if ((DateTime.Now - _sDate).TotalSeconds > Convert.ToInt32(time) - 10)
            {
                throw new BusinessException("CreateOrderService_001".R());
            }
        }

        /// <summary>
        /// 检查货品库存是否充足
        /// </summary>
        private void CheckSkuInv()
        {
            // Stock is checked only when SYS-MIVETRO-10004 is on.
            if (!IsSettingSwitchOn("SYS-MIVETRO-10004"))
            {
                return;
            }

            decimal? detailData;
            string sku;
            // Quantities are summed per SKU across the whole batch. A SKU with no stock entry gets
            // the same error as a shortage.
            foreach (var group in _processOrder.ShippingOrderDetailList.GroupBy(n => n.SKU_ID))
            {
                sku = group.Key;
                if (!InvSkuGroup.ContainsKey(sku))
                {
                    throw new BusinessException(string.Format("CreateOrderService_002".R(), sku));
                }
                decimal? avaInv = InvSkuGroup[sku];

                DetailSkuGroup.TryGetValue(sku, out detailData);
                // Available stock is inventory minus the quantity already on other lines for this
                // SKU. If DetailSkuGroup has no entry, detailData is null and counts as zero.
                var availableQty = avaInv - (detailData ?? 0);
                var qty = group.Sum(n => n.ORDER_QTY);
                if (availableQty < qty)
                {
                    throw new BusinessException(string.Format("CreateOrderService_002".R(), sku));
                }
            }
        }

        /// <summary>
        /// 检查指定货品 库存是否充足
        /// </summary>
        private void CheckSkuInv(ShippingOrderDetailEditDTO detail, shipping_order_detail detailModel)
        {
            if (!IsSettingSwitchOn("SYS-MIVETRO-10004"))
            {
                return;
            }

            string sku = detail.SKU_ID;
            if (!InvSkuGroup.ContainsKey(sku))
            {
                throw new BusinessException(string.Format("CreateOrderService_002".R(), sku));
            }
            decimal? avaInv = InvSkuGroup[sku];
            decimal? detailData;
            DetailSkuGroup.TryGetValue(sku, out detailData);
            var availableQty = avaInv - (detailData ?? 0);
            // Only the change is checked. Example: stock 100, 30 on other lines, and a line going
            // from 10 to 25 gives a qty of 15 against 70 available, which passes.
            var qty = detail.ORDER_QTY - (detailModel == null ? 0 : detailModel.ORDER_QTY);
            if (availableQty<qty)
            {
                throw new BusinessException(string.Format("CreateOrderService_002".R(), sku));
            }
            // The SKU's stock entry is reduced through GetDecReduce by qty, so the next line of
            // this SKU in the batch is checked against what remains.
            InvSkuGroup[sku]= CommonMethod.GetDecReduce(avaInv, qty);

        }

        private void Reset()
        {
            // CreateOrderDetailsNew nulls these fields before each batch, so stock taken by
            // CheckSkuInv in one batch is not held here for the next.
            _invSkuGroup = null;
            _detailSkuGroup = null;
        }

    }


}
