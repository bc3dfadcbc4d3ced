/*
 * Builds shipping-cost rows for outbound order lines closed inside a date window. It first queries
 * v_shipping_detail_list for matching lines, then loads in batches the order details, order
 * headers, sku_material rows and sku_transport_mode rows keyed by ids taken from those lines. For
 * each line it works out weight or volume, picks a unit price, derives the net and tax-included
 * prices and amounts, and negates the amounts for certain customers. It returns one
 * SkuMaterialCostEditDTO per line and saves nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.DTO.Common;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.Extensions;
using Quantum.Framework;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Transit;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.ApplicationService;
namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DALBEDEXService : BaseService, IYLYNService, IAppService
    {
        /// <summary>
        /// item supplies the order types to include and their display codes, data supplies the date
        /// window and PRODUCT_TYPE filter, and GlobalSkuUnitPrice is the unit price that stays in
        /// force when no per-pallet or per-ton price is found.
        /// </summary>
        public List<SkuMaterialCostEditDTO> ShippingCost(List<YN_ORDER_TYPE> item, SkuMaterialCostCreateDTO data, decimal GlobalSkuUnitPrice)
        {
            // Weight totals in the prefix-2 branch are divided by this, so a total of 1,500
            // becomes 1.5 in the ton fields.
            int shippingUnit = 1000;
            // taxNums is the 1 added to TAX_RATE, and taxSymbol is the -1 multiplier used to
            // negate amounts further down.
            int taxNums = 1;
            int taxSymbol = -1;
            // Only WH_ID and WH_NAME are read from this, and they are copied onto every row.
            var userData = _unity.Resolve<WHConfigQueryDTO>();
            UnityTool.GetUnityContainer();
            var user = UserContext.GetLoginUser();
            var detailList = new List<SkuMaterialCostEditDTO>();
            var types = item.Select(a => a.ORDER_TYPE).ToList();
            // Only lines of these order types can have their amounts negated by the customer-name
            // check near the end.
            var soType1 = new string[] {
               "Sales", "AllocateOutBound"
            };
            // Lines match when status is 60 or 150, CLOSED_DATE is strictly between START_DATE and
            // END_DATE (both bounds excluded), SOD_UDF12 is not "Y", and SKU_ID starts with one of
            // six two-digit prefixes.
            var shippingRepLambda = new DefaultLambdaExpression<v_shipping_detail_list>(p => types.Contains(p.ORDER_TYPE_SC) && (p.ORDER_STATUS_SC == 60 || p.ORDER_STATUS_SC == 150)
            && p.CLOSED_DATE > data.START_DATE && p.CLOSED_DATE < data.END_DATE && p.SOD_UDF12 != "Y" && (p.SKU_ID.StartsWith("20") || p.SKU_ID.StartsWith("71")
            || p.SKU_ID.StartsWith("81") || p.SKU_ID.StartsWith("28") || p.SKU_ID.StartsWith("72") || p.SKU_ID.StartsWith("87")));
            string skuStart = "2";
            if (data.PRODUCT_TYPE == "CP")
            {
                shippingRepLambda.Append(p => p.SKU_ID.StartsWith("2"));
            }
            if (data.PRODUCT_TYPE == "GCP")
            {
                skuStart = "8";
                shippingRepLambda.Append(p => p.SKU_ID.StartsWith("8"));
            }
            if (data.PRODUCT_TYPE == "ZX")
            {
                skuStart = "7";
                shippingRepLambda.Append(p => p.SKU_ID.StartsWith("7"));
            }
            // Both filters apply, so a kept line has one of the six base prefixes and also starts
            // with skuStart. With GCP, for example, only 81 and 87 survive.
            var detailItems = _repo.GetQueryableByQuery(shippingRepLambda.GetExpression()).Where(a => types.Contains(a.ORDER_TYPE_SC) && a.SKU_ID.StartsWith(skuStart)).ToList();
            // An order with several lines contributes its id more than once; Contains in the
            // following queries is not affected by the repeats.
            var shippingOrderIds = detailItems.Select(a => a.SHIPPING_ORDER_ID).ToList();
            var details = _repo.GetByQuery<shipping_order_detail>(a => shippingOrderIds.Contains(a.SHIPPING_ORDER_ID)).ToList();
            var shippingLists = _repo.GetByQuery<v_shipping_list>(a => shippingOrderIds.Contains(a.SHIPPING_ORDER_ID));
            var skuids = detailItems.Select(a => a.SKU_ID).ToList();
            var skus = _repo.GetByQuery<sku_material>(a => skuids.Contains(a.SKU_ID)).ToList();
            // Transport-mode rows are loaded for the modes on the order headers, but the lookups
            // below match the line's own TRANSPORT_MODE_ID, so a line resolves only if its mode is
            // among these.
            var modeids = shippingLists.Where(a => shippingOrderIds.Contains(a.SHIPPING_ORDER_ID) && !string.IsNullOrEmpty(a.TRANSPORT_MODE_ID)).Select(t => t.TRANSPORT_MODE_ID).ToList();
            var skuTransportModeList = _repo.GetByQuery<sku_transport_mode>(a => modeids.Contains(a.TRANSPORT_MODE_ID)).ToList();
            foreach (var itemDetail in detailItems)
            {
                var sku = skus.Where(a => a.SKU_ID == itemDetail.SKU_ID).FirstOrDefault();
                var tk = shippingLists.Where(a => a.SHIPPING_ORDER_ID == itemDetail.SHIPPING_ORDER_ID).FirstOrDefault();
                var ds = details.Where(a => a.SHIPPING_ORDER_ID == itemDetail.SHIPPING_ORDER_ID && a.LINE_ID == itemDetail.LINE_ID).FirstOrDefault();
                CostPrice model = new CostPrice();
                model.unit_price = GlobalSkuUnitPrice;
                // Prefix-2 lines are costed by weight. Totals use the order detail's ORDER_QTY,
                // not SHIPPED_QTY; for example, GROSS_WGT 25 and ORDER_QTY 40 give 1,000, which is
                // 1 in the ton field.
                if (itemDetail.SKU_ID.StartsWith("2"))
                {
                    model.volume = 0;
                    model.gross_weight = itemDetail.GROSS_WGT;
                    model.net_weight = itemDetail.NET_WGT;
                    model.total_gross_weight = ds.GROSS_WGT * ds.ORDER_QTY;
                    model.total_net_weight = ds.NET_WGT * ds.ORDER_QTY;
                    model.total_gross_weight_ton = (ds.GROSS_WGT * ds.ORDER_QTY) / shippingUnit;
                    model.total_net_weight_ton = (ds.NET_WGT * ds.ORDER_QTY) / shippingUnit;
                    model.total_volume_ton = 0;
                }
                // Prefix-7 and prefix-8 lines are costed by volume. The first positive value wins:
                // sku volume, then transport-mode volume, then the line's VOLUME, even if that is
                // zero. For example, 0.5 × SHIPPED_QTY 20 gives a total of 10.
                if (itemDetail.SKU_ID.StartsWith("7") || itemDetail.SKU_ID.StartsWith("8"))
                {
                    model.volume = 0;
                    if (sku != null && sku.VOLUME > decimal.Zero)
                    {
                        model.volume = sku.VOLUME;
                    }
                    else if (skuTransportModeList.Where(a => a.TRANSPORT_MODE_ID == itemDetail.TRANSPORT_MODE_ID).FirstOrDefault() != null
                     && skuTransportModeList.Where(a => a.TRANSPORT_MODE_ID == itemDetail.TRANSPORT_MODE_ID).FirstOrDefault().VOLUME > decimal.Zero)
                    {
                        model.volume = skuTransportModeList.Where(a => a.TRANSPORT_MODE_ID == itemDetail.TRANSPORT_MODE_ID).FirstOrDefault().VOLUME;
                    }
                    else
                    {
                        model.volume = itemDetail.VOLUME;
                    }
                    model.gross_weight = 0;
                    model.net_weight = 0;
                    model.total_gross_weight = 0;
                    model.total_net_weight = 0;
                    model.total_volume_ton = model.volume * itemDetail.SHIPPED_QTY;
                    model.total_gross_weight_ton = 0;
                    model.total_net_weight_ton = 0;
                }
                // The cost type is the line's SOD_UDF11 if set, otherwise the header's SO_UDF12,
                // otherwise "0". "0" matches neither branch below, so the global price is kept.
                var typeSTR = string.IsNullOrEmpty(itemDetail.SOD_UDF11) == true ? string.IsNullOrEmpty(tk.SO_UDF12) == true ? "0" : tk.SO_UDF12 : itemDetail.SOD_UDF11;
                // For this cost type the price is SHIPPING_LPN, taken from the sku first and then
                // from the transport mode. If neither is positive, GlobalSkuUnitPrice stays.
                if (typeSTR == "整托")
                {
                    if (sku != null && sku.SHIPPING_LPN > decimal.Zero)
                        model.unit_price = sku.SHIPPING_LPN;
                    else if (skuTransportModeList.Where(a => a.TRANSPORT_MODE_ID == itemDetail.TRANSPORT_MODE_ID).FirstOrDefault() != null
                        && skuTransportModeList.Where(a => a.TRANSPORT_MODE_ID == itemDetail.TRANSPORT_MODE_ID).FirstOrDefault().SHIPPING_LPN > decimal.Zero)
                    {
                        model.unit_price = skuTransportModeList.Where(a => a.TRANSPORT_MODE_ID == itemDetail.TRANSPORT_MODE_ID).FirstOrDefault().SHIPPING_LPN;
                    }
                }
                // For this cost type the price is SHIPPING_TON, with the same
                // sku-then-transport-mode order and the same fallback to the global price.
                if (typeSTR == "散装")
                {
                    if (sku != null && sku.SHIPPING_TON > decimal.Zero)
                        model.unit_price = sku.SHIPPING_TON;
                    else if (skuTransportModeList.Where(a => a.TRANSPORT_MODE_ID == itemDetail.TRANSPORT_MODE_ID).FirstOrDefault() != null
                        && skuTransportModeList.Where(a => a.TRANSPORT_MODE_ID == itemDetail.TRANSPORT_MODE_ID).FirstOrDefault().SHIPPING_TON > decimal.Zero)
                    {
                        model.unit_price = skuTransportModeList.Where(a => a.TRANSPORT_MODE_ID == itemDetail.TRANSPORT_MODE_ID).FirstOrDefault().SHIPPING_TON;
                    }
                }
                // TAX_RATE is a fraction. If the stored rate includes tax, it is divided by (1 +
                // rate) to get the net rate, e.g. 113 at 0.13 gives 100. Otherwise the gross rate
                // is net times (1 + rate), e.g. 100 gives 113. A line with no sku is treated as
                // not tax-included with a rate of zero.
                decimal? includePrice = 0;
                //取单价计算含税
                if (sku?.IS_TAX_INCLUDED == "Y")
                {
                    includePrice = model.unit_price;
                    model.unit_price = model.unit_price / (taxNums + sku.TAX_RATE);
                }
                else
                {
                    includePrice = model.unit_price * (taxNums + (sku?.TAX_RATE ?? 0));
                }
                //数量对应发货量 已经含税金额
                decimal? includeAmountPrice = 0;
                // Weight-costed lines multiply by gross tons: 113 at 6 tons gives 678. Other lines
                // multiply by SHIPPED_QTY × volume, which equals total_volume_ton: 100 × 20 × 0.5
                // gives 1,000.
                if (itemDetail.SKU_ID.StartsWith("2"))
                {
                    model.amount_price = model.unit_price * model.total_gross_weight_ton;
                    includeAmountPrice = includePrice * model.total_gross_weight_ton;
                }
                else
                {
                    model.amount_price = model.unit_price * itemDetail.SHIPPED_QTY * model.volume;
                    includeAmountPrice = includePrice * itemDetail.SHIPPED_QTY * model.volume;
                }
                //订单类型为发货（出货指令、仓库零散出库） 某几个客户为负
                if (soType1.Contains(itemDetail.ORDER_TYPE_SC))
                {
                    // Both the net and tax-included amounts are negated when the customer name
                    // contains either substring. Unit prices stay positive, so only the AMOUNT
                    // fields change sign.
                    if (itemDetail.CUSTOMER_NAME.Contains("赔付") || itemDetail.CUSTOMER_NAME.Contains("示例物流有限公司"))
                    {
                        model.amount_price = model.amount_price * taxSymbol;
                        includeAmountPrice = includeAmountPrice * taxSymbol;
                    }
                }
                // ORDRE_TYPE_SYS always comes from the first entry of item, while ORDRE_TYPE_SC is
                // the code of the item entry whose ORDER_TYPE matches the line. Amounts are
                // rounded to two decimals, unit prices are not, and each row is stamped with the
                // login user and the current time.
                detailList.Add(new SkuMaterialCostEditDTO
                {
                    WH_ID = userData.WH_ID,
                    WH_NAME = userData.WH_NAME,//仓促名称
                    ORDRE_TYPE_SYS = item.FirstOrDefault().ORDER_TYPE_SYS,
                    ORDRE_TYPE = itemDetail.ORDER_TYPE_SC,
                    ORDRE_TYPE_SC = item.Where(a => a.ORDER_TYPE == itemDetail.ORDER_TYPE_SC).Select(a => a.ORDER_TYPE_SC).FirstOrDefault(),
                    COST_STATUS = "10",
                    WMS_ORDER_ID = itemDetail.SHIPPING_ORDER_ID,
                    WMS_LINE_ID = itemDetail.LINE_ID,
                    ERP_ORDER_ID = itemDetail.EXTERNAL_ORDER_ID,
                    ERP_ORDER_ID2 = itemDetail.EXTERNAL_ORDER_ID2,
                    COST_TYPE = typeSTR,
                    ORDER_DATA = itemDetail.CLOSED_DATE,
                    ORDER_STATUS = itemDetail.ORDER_STATUS_SC == 60 ? "发货" : "关闭",
                    OWNER_ID = itemDetail.OWNER_ID,
                    SKU_ID = itemDetail.SKU_ID,
                    SKU_NAME = itemDetail.SKU_NAME,
                    SKU_QTY = itemDetail.SHIPPED_QTY,
                    LOT_ATTR01 = itemDetail.LOT_ATTR01,
                    LOT_ATTR02 = itemDetail.LOT_ATTR02,
                    LOT_ATTR03 = itemDetail.LOT_ATTR03,
                    LOT_ATTR04 = itemDetail.LOT_ATTR04,
                    LOT_ATTR05 = itemDetail.LOT_ATTR05,
                    LOT_ATTR06 = itemDetail.LOT_ATTR06,
                    LOT_ATTR07 = itemDetail.LOT_ATTR07,
                    LOT_ATTR08 = itemDetail.LOT_ATTR08,
                    LOT_ATTR09 = itemDetail.LOT_ATTR09,
                    LOT_ATTR10 = itemDetail.LOT_ATTR10,
                    LOT_ATTR11 = itemDetail.LOT_ATTR11,
                    LOT_ATTR12 = itemDetail.LOT_ATTR12,
                    LOT_ATTR13 = itemDetail.LOT_ATTR13,
                    LOT_ATTR14 = itemDetail.LOT_ATTR14,
                    LOT_ATTR15 = itemDetail.LOT_ATTR15,
                    EXTERNAL_LOT = itemDetail.EXTERNAL_LOT,
                    PRODUCE_DATE = itemDetail.PRODUCE_DATE,
                    EXPIRE_DATE = itemDetail.EXPIRE_DATE,
                    SKU_FEATURES = itemDetail.SKU_PROPERTY,
                    VOLUME = model.volume,
                    GROSS_WEIGHT = model.gross_weight,
                    NET_WEIGHT = model.net_weight,
                    TOTAL_GROSS_WEIGHT = model.total_gross_weight,
                    TOTAL_NET_WEIGHT = model.total_net_weight,
                    TOTAL_VOLUME_TON = model.total_volume_ton,
                    TOTAL_GROSS_WEIGHT_TON = model.total_gross_weight_ton,
                    TOTAL_NET_WEIGHT_TON = model.total_net_weight_ton,
                    UNIT_PRICE = model.unit_price,
                    AMOUNT_PRICE = Math.Round(model.amount_price.Value, 2),
                    TAX_INCLUDED_PRICE = includePrice,
                    TAX_INCLUDED_AMOUNT = Math.Round(includeAmountPrice.Value, 2),
                    OU = tk.SO_UDF25,
                    VENDOR_ID = tk.CARRIER_ID,
                    CARRIER_REF = tk.CARRIER_REF,
                    TRANSPORT_MODE_ID = itemDetail.TRANSPORT_MODE_ID,
                    SUBMIT_BY = user.UserName,
                    SUBMIT_DATE = DateTime.Now,
                    ERP_SHIPMENT_NO = itemDetail.WAYBILL_NO,
                    SHIPMENT_DESC = itemDetail.SO_UDF10
                });
            }
            // The list is empty when no line matches. Callers are left to persist the rows.
            return detailList;
        }
    }
}
