/*
 * Fills in the defaults for outbound shipping order detail lines before they are saved, and checks
 * that a detail's SKU exists and is active. SetDetailValue works from _processOrder and database
 * lookups through _crud, while SetDetailDefault works from order, relatedData and cached partner
 * data. Both follow the same order: copy header values, look up the SKU and its rule, convert the
 * quantity to the EA unit, fill in totals, and then run the owner's data-default processor. Both
 * share skuPackService and _dataDefaultOutboundDetailProcessor, so their state belongs to
 * whichever detail set them last.
 */
using System;

using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;

using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Builder;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.DataDefaultRule;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service
{
    public partial class ShippingOrderService : IShippingOrderService
    {
        /// <summary>
        /// 设置明细项
        /// </summary>
        /// <param name="item">需要设置的明细项</param>
        private void SetDetailValue(ShippingOrderDetailEditDTO item)
        {
            // An empty SKU owner falls back to the order's SKU owner, since the SKU lookup below
            // is keyed on owner and SKU ID.
            if (string.IsNullOrEmpty(item.SKU_OWNER_ID))
            {
                item.SKU_OWNER_ID = _processOrder.SKU_OWNER_ID;
            }

            item.WH_ID = _processOrder.WH_ID;
            item.ORDER_STATUS_SC = OrderStatus.New.ToString();
            // ORIGINAL_QTY is taken here while ORDER_QTY is still in the detail's own unit, so
            // both are scaled by the same pack factor further down.
            item.ORIGINAL_QTY = item.ORDER_QTY;
            if (string.IsNullOrEmpty(item.SKU_OWNER_ID))
            {
                item.SKU_OWNER_ID = _processOrder.SKU_OWNER_ID;
            }

            // The owner and SKU ID are then taken back from the returned SKU record, so every
            // later lookup uses the record's own keys.
            var sku = _ownerInfo.GetSku(item.SKU_OWNER_ID, item.SKU_ID, false);
            item.SKU_OWNER_ID = sku.OWNER_ID;
            item.SKU_ID = sku.SKU_ID;

            vendor vendor = null;
            if (!string.IsNullOrEmpty(item.VENDOR_ID))
            {
                if (vendor == null)
                {
                    // An unknown vendor ID stops the line with a BusinessException; a found vendor
                    // is stored in _dicVendorList once per ID.
                    vendor = _crud.GetByID<vendor>(item.VENDOR_ID);
                    if (vendor == null)
                    {
                        throw new BusinessException(C.R("VENDOR_ID") + ":" + item.VENDOR_ID + C.R("TradePartner_000002"));
                    }
                    if (!_dicVendorList.ContainsKey(item.VENDOR_ID))
                    {
                        _dicVendorList.Add(item.VENDOR_ID, vendor);
                    }
                }
                else
                {
                    vendor = _dicVendorList[item.VENDOR_ID];
                }
            }

            if (vendor != null)
            {
                item.VENDOR_NAME = vendor.VENDOR_NAME;
            }

            item.SKU_NAME = string.IsNullOrEmpty(item.SKU_NAME) ? sku.SKU_NAME : item.SKU_NAME;
            item.PACK_ID = string.IsNullOrEmpty(item.PACK_ID) ? sku.PACK_ID : item.PACK_ID;
            // A pack is required; if the detail has none and the SKU supplies none, the line is
            // rejected.
            if (string.IsNullOrEmpty(item.PACK_ID))
            {
                throw new BusinessException(item.PACK_ID + C.R("VAS_000253"));
            }
            // Init must run before HasPack, EAPack and GetPackByUom are read, because they
            // describe the pack given here.
            skuPackService.Init(item.PACK_ID);
            if (!skuPackService.HasPack)
            {
                throw new BusinessException(item.PACK_ID + C.R("VAS_000253"));
            }
            if (skuPackService.EAPack == null)
            {
                throw new BusinessException(C.R("OutboundInfoService_000041"));
            }

            //获取货品单位
            var eaUOM = skuPackService.EAPack.UOM_ID;
            // The rotation, preallocation and allocation rules keep any value already on the
            // detail and only fall back to the SKU rule when empty.
            var skuRule = _ownerInfo.GetSkuRule(item.SKU_OWNER_ID, item.SKU_ID);
            item.ROTATION_RULE_ID = string.IsNullOrEmpty(item.ROTATION_RULE_ID) ? skuRule.ROTATION_RULE_ID : item.ROTATION_RULE_ID;
            item.PREALLOCATE_RULE_ID = string.IsNullOrEmpty(item.PREALLOCATE_RULE_ID) ? skuRule.PREALLOCATE_RULE_ID : item.PREALLOCATE_RULE_ID;
            item.ALLOCATE_RULE_ID = string.IsNullOrEmpty(item.ALLOCATE_RULE_ID) ? skuRule.ALLOCATE_RULE_ID : item.ALLOCATE_RULE_ID;
            // With no unit given, the detail is taken to be in the EA unit, so its pack quantity
            // is that of the EA pack.
            item.UOM_ID = string.IsNullOrEmpty(item.UOM_ID) ? eaUOM : item.UOM_ID;
            item.EA_UOM_ID = eaUOM;
            //获取指定单位规格
            var pack = skuPackService.GetPackByUom(item.UOM_ID);
            if (pack == null)
            {
                throw new Exception(C.R("货品") + "[" + item.SKU_ID + "]" + C.R("包装") + "[" + item.PACK_ID + "]" + C.R("不存在") + C.R("单位") + "[" + item.UOM_ID + "]");
            }
            // If the pack's PACK_QTY is null, this cast throws InvalidOperationException.
            var packQTY = (decimal)pack.PACK_QTY;

            item.PACK_QTY = packQTY;
            //把计划量由包装规格转为EA
            item.ORDER_QTY = item.ORDER_QTY * packQTY;
            if (item.ORIGINAL_QTY > 0)
            {
                item.ORIGINAL_QTY = item.ORIGINAL_QTY * packQTY;
            }
            else if (item.ORDER_QTY > 0)
            {
                //对ORIGINAL_QTY进行赋值
                item.ORIGINAL_QTY = item.ORDER_QTY;
            }

            // A zero is treated like null, so a dimension or weight of 0 on the detail is replaced
            // by the SKU's value.
            item.LENGTH = (item.LENGTH == null || item.LENGTH == 0) ? sku.LENGTH : item.LENGTH;
            item.WIDTH = (item.WIDTH == null || item.WIDTH == 0) ? sku.WIDTH : item.WIDTH;
            item.HEIGHT = (item.HEIGHT == null || item.HEIGHT == 0) ? sku.HEIGHT : item.HEIGHT;
            item.VOLUME = (item.VOLUME == null || item.VOLUME == 0) ? sku.VOLUME : item.VOLUME;
            item.GROSS_WGT = (item.GROSS_WGT == null || item.GROSS_WGT == 0) ? sku.GROSS_WGT : item.GROSS_WGT;
            item.NET_WGT = (item.NET_WGT == null || item.NET_WGT == 0) ? sku.NET_WGT : item.NET_WGT;
            // Totals are worked out after the EA conversion: GROSS_WGT 0.5 with 36 EA gives
            // TOTAL_GROSS_WGT 18. A non-zero total sent in is kept as it is.
            item.TOTAL_GROSS_WGT = (item.TOTAL_GROSS_WGT == null || item.TOTAL_GROSS_WGT == 0) ? item.GROSS_WGT * item.ORDER_QTY : item.TOTAL_GROSS_WGT;
            item.TOTAL_NET_WGT = (item.TOTAL_NET_WGT == null || item.TOTAL_NET_WGT == 0) ? item.NET_WGT * item.ORDER_QTY : item.TOTAL_NET_WGT;
            item.TOTAL_VOLUME = (item.TOTAL_VOLUME == null || item.TOTAL_VOLUME == 0) ? item.VOLUME * item.ORDER_QTY : item.TOTAL_VOLUME;
            item.UNIT_PRICE = (item.UNIT_PRICE == null || item.UNIT_PRICE == 0) ? sku.sku_rule.SALE_PRICE : item.UNIT_PRICE;
            // A missing unit price counts as 0, so TOTAL_AMOUNT becomes 0 rather than null.
            item.TOTAL_AMOUNT = (item.TOTAL_AMOUNT == null || item.TOTAL_AMOUNT == 0) ? (item.UNIT_PRICE ?? 0) * item.ORDER_QTY : item.TOTAL_AMOUNT;

            // A blank external order ID, including whitespace only, is replaced by the header's
            // value.
            item.EXTERNAL_ORDER_ID = string.IsNullOrWhiteSpace(item.EXTERNAL_ORDER_ID) ? _processOrder.EXTERNAL_ORDER_ID : item.EXTERNAL_ORDER_ID;

            // The processor is keyed on item.OWNER_ID. All of the context (detail, header,
            // customer, SKU) has to be supplied before SetDataDefault, which applies the defaults
            // to the detail.
            _dataDefaultOutboundDetailProcessor.Init(item.OWNER_ID);
            if (_dataDefaultOutboundDetailProcessor.HasSetting)
            {
                _dataDefaultOutboundDetailProcessor.SetShippingOrderDetailData(item);

                _dataDefaultOutboundDetailProcessor.SetShippingOrderData(_processOrder);

                // When the header has no customer, or the customer is not found, SetCustomerData
                // still runs with null.
                CustomerEditDTO customerEditDTO = null;
                if (!string.IsNullOrEmpty(_processOrder.CUSTOMER_ID))
                {
                    customer customer = _crud.GetByID<customer>(_processOrder.CUSTOMER_ID);
                    if (customer != null)
                    {
                        customerEditDTO = AutoMapperTool.Map<customer, CustomerEditDTO>(customer);
                    }
                }
                _dataDefaultOutboundDetailProcessor.SetCustomerData(customerEditDTO);

                SkuEditDTO skuWHEditDTO = null;
                if (sku != null)
                {
                    // The SKU view is built in layers (SKU, then rule, then UDF, then alias). Each
                    // later Map into the same object overwrites members it also maps.
                    skuWHEditDTO = WmsAutoMapper.Mapper.Map<SCM.WMS7.Model.Models.sku, SkuEditDTO>(sku);
                    if (skuRule != null)
                    {
                        WmsAutoMapper.Mapper.Map(skuRule, skuWHEditDTO);
                    }
                    var skuWMSUDF = _ownerInfo.GetSkuUdf(item.OWNER_ID, item.SKU_ID);
                    if (skuWMSUDF != null)
                    {
                        WmsAutoMapper.Mapper.Map(skuWMSUDF, skuWHEditDTO);
                    }
                    sku_alias skuWMSAlias = _ownerInfo.GetSkuAlias(sku.OWNER_ID, sku.SKU_ID);
                    if (skuWMSAlias != null)
                    {
                        WmsAutoMapper.Mapper.Map(skuWMSAlias, skuWHEditDTO);
                    }
                }
                _dataDefaultOutboundDetailProcessor.SetSkuData(skuWHEditDTO);

                _dataDefaultOutboundDetailProcessor.SetDataDefault(item);
            }

            // Runs last so that it sees every value set above, including the processor's defaults.
            CommonMethod.ConvertNULL(item);
        }

        private void SetDetailDefault(ShippingOrderDetailEditDTO detail)
        {
            // When the order has no SKU owner, the SKU lookups use the order owner.
            // detail.SKU_OWNER_ID itself is still copied from order.SKU_OWNER_ID as it is.
            var skuOwner = string.IsNullOrEmpty(order.SKU_OWNER_ID) ? order.OWNER_ID : order.SKU_OWNER_ID;
            detail.OWNER_ID = order.OWNER_ID;
            detail.SKU_OWNER_ID = order.SKU_OWNER_ID;
            detail.SHIPPING_ORDER_ID = order.SHIPPING_ORDER_ID;
            detail.WH_ID = order.WH_ID;
            detail.ORDER_STATUS_SC = OrderStatus.New.ToString();
            // An ORIGINAL_QTY that is already present is kept and is treated as being in the
            // detail's unit, since it is multiplied by the pack factor below.
            detail.ORIGINAL_QTY = detail.ORIGINAL_QTY ?? detail.ORDER_QTY;
            var sku = _ownerInfo.GetSku(skuOwner, detail.SKU_ID, false);
            if (!string.IsNullOrEmpty(detail.VENDOR_ID))
            {
                // The vendor comes from the partner cache here rather than from _crud.
                var vendor = _cacheParterData.GetVendor(detail.VENDOR_ID);
                detail.VENDOR_NAME = vendor.VENDOR_NAME;
            }
            CommonMethod.MapData(sku, detail);
            var skuRule = _ownerInfo.GetSkuRule(skuOwner, detail.SKU_ID);
            CommonMethod.MapData(skuRule, detail);
            //获取货品单位
            var eaUOM = skuPackService.EAPack.UOM_ID;
            detail.UOM_ID = string.IsNullOrEmpty(detail.UOM_ID) ? eaUOM : detail.UOM_ID;
            detail.EA_UOM_ID = eaUOM;

            var pack = skuPackService.GetPackByUom(detail.UOM_ID);
            if (pack == null)
            {
                throw new BusinessException(C.R("货品") + "[" + detail.SKU_ID + "]" + C.R("包装") + "[" + detail.PACK_ID + "]" + C.R("不存在") + C.R("单位") + "[" + detail.UOM_ID + "]");
            }
            decimal? packQTY = pack.PACK_QTY;
            //PACK_QTY存储EA和包装单位直接的转换
            detail.PACK_QTY = (decimal)packQTY;
            //把计划量由包装规格转为EA
            detail.ORDER_QTY = detail.ORDER_QTY * packQTY;
            detail.ORIGINAL_QTY = detail.ORIGINAL_QTY * packQTY;
            // As in SetDetailValue, a null or zero total is recomputed from the per-unit value
            // times the EA quantity.
            detail.TOTAL_GROSS_WGT = (detail.TOTAL_GROSS_WGT == null || detail.TOTAL_GROSS_WGT == 0) ? detail.GROSS_WGT * detail.ORDER_QTY : detail.TOTAL_GROSS_WGT;
            detail.TOTAL_NET_WGT = (detail.TOTAL_NET_WGT == null || detail.TOTAL_NET_WGT == 0) ? detail.NET_WGT * detail.ORDER_QTY : detail.TOTAL_NET_WGT;
            detail.TOTAL_VOLUME = (detail.TOTAL_VOLUME == null || detail.TOTAL_VOLUME == 0) ? detail.VOLUME * detail.ORDER_QTY : detail.TOTAL_VOLUME;
            detail.TOTAL_AMOUNT = (detail.TOTAL_AMOUNT == null || detail.TOTAL_AMOUNT == 0) ? (detail.UNIT_PRICE ?? 0) * detail.ORDER_QTY : detail.TOTAL_AMOUNT;
            // The external order ID is always overwritten from the order, whereas SetDetailValue
            // keeps a non-blank value.
            detail.EXTERNAL_ORDER_ID = order.EXTERNAL_ORDER_ID;

            _dataDefaultOutboundDetailProcessor.Init(detail.OWNER_ID);
            if (_dataDefaultOutboundDetailProcessor.HasSetting)
            {
                _dataDefaultOutboundDetailProcessor.SetShippingOrderDetailData(detail);

                // The header context is mapped from relatedData's order view into a new
                // ShippingOrderEditDTO instead of being passed as _processOrder.
                var header = relatedData.GetVOrder();
                _dataDefaultOutboundDetailProcessor.SetShippingOrderData(WmsAutoMapper.Mapper.Map(header, new ShippingOrderEditDTO()));


                // If the partner data is null, the customer ID is null and SetCustomerData is not
                // called at all.
                var customerId = relatedData.GetParter()?.CUSTOMER_ID;
                if (!string.IsNullOrEmpty(customerId))
                {
                    customer customer = _cacheParterData.GetCustomer(customerId);
                    if (customer != null)
                    {
                        _dataDefaultOutboundDetailProcessor.SetCustomerData(AutoMapperTool.Map<customer, CustomerEditDTO>(customer));
                    }
                }
                var skuWMSUDF = _ownerInfo.GetSkuUdf(skuOwner, sku.SKU_ID);

                var skuWHEditDTO = WmsAutoMapper.Mapper.Map<SCM.WMS7.Model.Models.sku, SkuEditDTO>(sku);
                if (skuRule != null)
                {
                    WmsAutoMapper.Mapper.Map(skuRule, skuWHEditDTO);
                }
                if (skuWMSUDF != null)
                {
                    WmsAutoMapper.Mapper.Map(skuWMSUDF, skuWHEditDTO);
                }
                sku_alias skuWMSAlias = _ownerInfo.GetSkuAlias(skuOwner, sku.SKU_ID);
                if (skuWMSAlias != null)
                {
                    WmsAutoMapper.Mapper.Map(skuWMSAlias, skuWHEditDTO);
                }
                _dataDefaultOutboundDetailProcessor.SetSkuData(skuWHEditDTO);

                _dataDefaultOutboundDetailProcessor.SetDataDefault(detail);
            }

            // Like SetDetailValue, this finishes with ConvertNULL after the processor's defaults
            // have been applied.
            CommonMethod.ConvertNULL(detail);
        }



        /// <summary>
        /// Rejects a detail whose SKU is not found for the detail's SKU owner, or whose IS_ACTIVE
        /// is exactly "N". Any other IS_ACTIVE value, null included, passes.
        /// </summary>
        private void CheckSku(ShippingOrderDetailEditDTO item)
        {
            var sku = _ownerInfo.GetSku(item.SKU_OWNER_ID, item.SKU_ID, false);
            if (sku != null)
            {
                if (sku.IS_ACTIVE == "N")
                {
                    throw new BusinessException(item.SKU_ID + C.R("VAS_000261"));
                }
            }
            else
            {
                throw new BusinessException(item.SKU_ID + C.R("VAS_000260"));
            }
        }
    }
}
