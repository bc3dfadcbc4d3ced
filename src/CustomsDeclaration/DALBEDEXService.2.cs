/*
 * Turns received warehouse receipt lines into priced material-cost records. ReceiptCost filters
 * receipt detail rows by status, date window, order type and SKU prefix. It then loads the
 * matching line extension rows, receipt headers and SKU master rows in bulk and joins them in
 * memory. For each line it picks a cost basis: weight for SKUs starting with "2", volume for those
 * starting with "7" or "8". It then chooses a unit price, adds or removes tax, and emits one edit
 * DTO stamped with the configured warehouse and the logged-in user.
 */
using Autofac;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.BaseClass.Service;
using System.Collections.Generic;
using SCM.WMS7.Service.Common;
using System.Linq;
using System;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Common.Enum;
using SCM.WMS7.DTO.Edit;
using SCM.Log;
using System.Linq.Expressions;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Service.Tools;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Common.ApplicationService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DALBEDEXService : BaseService, IYLYNService, IAppService
    {
        /// <summary>
        /// Returns one record per receipt line that has a matching extension row not flagged "Y" in
        /// RD_UDF12. GlobalSkuUnitPrice is the fallback unit price when the cost type or SKU master
        /// gives none. The result is empty when nothing matches.
        /// </summary>
        public List<SkuMaterialCostEditDTO> ReceiptCost(List<YN_ORDER_TYPE> item, SkuMaterialCostCreateDTO data,decimal GlobalSkuUnitPrice)
        {
            // Weight totals are divided by this to fill the _ton fields, so a TOTAL_GROSS_WGT of
            // 2500 gives 2.5.
            int ratio = 1000;
            // Added to TAX_RATE to form the tax multiplier, so a rate of 0.13 gives 1.13.
            int taxIncludedRatio = 1;
            // Warehouse ID and name on every output record come from this resolved config object.
            WHConfigQueryDTO warehouse = _unity.Resolve<WHConfigQueryDTO>();
            SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer();
            var user = UserContext.GetLoginUser();
            List<SkuMaterialCostEditDTO> costs = new List<SkuMaterialCostEditDTO>();
            // Receipt types named by the caller's order types; only lines with one of these
            // RECEIPT_TYPE_SC values are kept.
            List<string> types = item.Select(a => { return a.ORDER_TYPE; }).ToList();
            // Both date bounds are exclusive, so receipts dated exactly START_DATE or END_DATE are
            // left out.
            DefaultLambdaExpression<v_receipt_detail_list> receiptDetails = new DefaultLambdaExpression<v_receipt_detail_list>(p => (p.RECEIPT_STATUS_SC == 40 || p.RECEIPT_STATUS_SC == 150) && p.RECEIPT_DATE > data.START_DATE && p.RECEIPT_DATE < data.END_DATE && (p.SKU_ID.StartsWith("20") || p.SKU_ID.StartsWith("71") || p.SKU_ID.StartsWith("81") || p.SKU_ID.StartsWith("28") || p.SKU_ID.StartsWith("72") || p.SKU_ID.StartsWith("87")));
            receiptDetails.Append(p => types.Contains(p.RECEIPT_TYPE_SC));
            string skuStart = "2";
            if (data.PRODUCT_TYPE == "CP")
            {
                receiptDetails.Append(p => p.SKU_ID.StartsWith("2"));
            }
            if (data.PRODUCT_TYPE == "GCP")
            {
                skuStart = "8";
                receiptDetails.Append(p => p.SKU_ID.StartsWith("8"));
            }
            if (data.PRODUCT_TYPE == "ZX")
            {
                skuStart = "7";
                receiptDetails.Append(p => p.SKU_ID.StartsWith("7"));
            }
            // Runs the built expression and then filters again by type and skuStart. The final
            // list therefore holds only one prefix family.
            var list = _repo.GetQueryableByQuery<v_receipt_detail_list>(receiptDetails.GetExpression()).Where(a => types.Contains(a.RECEIPT_TYPE_SC) && a.SKU_ID.StartsWith(skuStart)).ToList();
            //明细
            var receiptIds = list.Select(d => { return d.RECEIPT_ID; }).Distinct().ToList();
            // Extension rows flagged "Y" in RD_UDF12 are excluded here, so their receipt lines
            // produce no cost record.
            var detailUDFs = _repo.GetByQuery<receipt_detail_udf>(a => a.RD_UDF12 != "Y" && receiptIds.Contains(a.RECEIPT_ID));
            //入库单主表
            var receipts = _repo.GetByQuery<v_receipt_list>(a => receiptIds.Contains(a.RECEIPT_ID));
            //物料主数据
            var skuids = list.Select(a => { return a.SKU_ID; }).ToList();
            // SKU master rows give volume, tax settings and per-cost-type prices. A line whose SKU
            // has no master row falls back to line data and the global price.
            var skus = _repo.GetByQuery<SCM.WMS7.Model.Models.sku_material>(a => skuids.Contains(a.SKU_ID)).ToList();


            foreach (var itemDetail in list)
            {
                // Matched on both LINE_ID and RECEIPT_ID, because line IDs alone can repeat across
                // receipts.
                var detailUDF = detailUDFs.Where(a => { return a.LINE_ID == itemDetail.LINE_ID && a.RECEIPT_ID == itemDetail.RECEIPT_ID && a.RD_UDF12 != "Y"; }).FirstOrDefault();
                if (detailUDF != null)
                {
                    var receipt = receipts.Where(a => { return a.RECEIPT_ID == itemDetail.RECEIPT_ID; }).FirstOrDefault();
                    CostPrice price = new CostPrice();
                    // Starts from the global price; the cost-type checks below may replace it.
                    price.unit_price = GlobalSkuUnitPrice;
                    // Weight-based lines keep volume 0 and fill both the raw weights and their
                    // values divided by ratio.
                    if (itemDetail.SKU_ID.StartsWith("2"))
                    {
                        price.volume = 0;
                        price.gross_weight = itemDetail.GROSS_WGT;
                        price.net_weight = itemDetail.NET_WGT;
                        price.total_gross_weight = itemDetail.TOTAL_GROSS_WGT;
                        price.total_net_weight = itemDetail.TOTAL_NET_WGT;
                        price.total_gross_weight_ton = itemDetail.TOTAL_GROSS_WGT / ratio;
                        price.total_net_weight_ton = itemDetail.TOTAL_NET_WGT / ratio;
                    }
                    var sku = skus.Where(a => { return a.SKU_ID == itemDetail.SKU_ID; }).FirstOrDefault();
                    // Volume-based lines zero every weight field. For example, a volume of 0.5
                    // with RECEIVED_QTY 4 gives total_volume_ton 2.
                    if (itemDetail.SKU_ID.StartsWith("7") || itemDetail.SKU_ID.StartsWith("8"))
                    {
                        // A missing SKU row or a SKU volume of 0 falls back to the volume on the
                        // receipt line.
                        var volume = sku == null || sku.VOLUME == 0 ? itemDetail.VOLUME : sku.VOLUME;
                        price.volume = volume;
                        price.gross_weight = 0;
                        price.net_weight = 0;
                        price.total_gross_weight = 0;
                        price.total_net_weight = 0;
                        price.total_volume_ton = volume * itemDetail.RECEIVED_QTY;
                        price.total_gross_weight_ton = 0;
                        price.total_net_weight_ton = 0;
                    }

                    // Line-level RD_UDF11 takes precedence, then the header's R_UDF12, and "0"
                    // when both are empty.
                    string cost_type = string.IsNullOrEmpty(detailUDF.RD_UDF11) ? (string.IsNullOrEmpty(receipt.R_UDF12)?"0": receipt.R_UDF12) : detailUDF.RD_UDF11;
                    // For this cost type the SKU's RECEIPT_LPN replaces the global price, if a SKU
                    // row exists.
                    if (cost_type == "整托")
                    {
                        price.unit_price = sku == null ? price.unit_price : sku.RECEIPT_LPN;
                    }
                    // For this cost type the SKU's RECEIPT_TON replaces the global price, if a SKU
                    // row exists.
                    if (cost_type == "散装")
                    {
                        price.unit_price = sku == null ? price.unit_price : sku.RECEIPT_TON;
                    }
                    decimal? tax_included_price = 0;
                    // When the SKU says its price already includes tax, the tax is divided out of
                    // UNIT_PRICE and the input becomes TAX_INCLUDED_PRICE; otherwise tax is
                    // multiplied in. With a price of 113 and a TAX_RATE of 0.13, the first case
                    // gives 100 net and the second gives 127.69 gross. Without a SKU master row
                    // the tax rate is taken as 0.
                    if (sku != null && sku.IS_TAX_INCLUDED == "Y")
                    {
                        tax_included_price = price.unit_price;
                        price.unit_price = price.unit_price / (taxIncludedRatio + sku.TAX_RATE);
                    }
                    else
                    {
                        tax_included_price = price.unit_price *(taxIncludedRatio+ (sku?.TAX_RATE ?? 0));
                    }
                    decimal? tax_included_amount = 0;
                    // Weight lines multiply by gross tons. With a unit price of 100 and 2.5 tons,
                    // the amount is 250.
                    if (itemDetail.SKU_ID.StartsWith("2"))
                    {
                        price.amount_price = price.unit_price * price.total_gross_weight_ton;
                        tax_included_amount = tax_included_price * price.total_gross_weight_ton;
                    }
                    else
                    {
                        // Volume lines multiply by quantity and per-unit volume. With a price of
                        // 100, a quantity of 4 and a volume of 0.5, the amount is 200.
                        price.amount_price = price.unit_price * itemDetail.RECEIVED_QTY * price.volume;
                        tax_included_amount = tax_included_price * itemDetail.RECEIVED_QTY * price.volume;
                    }
                    // ORDRE_TYPE_SYS is taken from the first caller order type for every record,
                    // while ORDRE_TYPE_SC is looked up by the line's receipt type. COST_STATUS is
                    // always "10". ORDER_STATUS is "收货" only for receipt status 40 and empty
                    // otherwise. Both amounts are rounded to two decimals, while the unit and
                    // tax-included prices are left unrounded.
                    costs.Add(new SkuMaterialCostEditDTO
                    {
                        WH_ID = warehouse.WH_ID,
                        WH_NAME = warehouse.WH_NAME,
                        ORDRE_TYPE_SYS = item.FirstOrDefault()?.ORDER_TYPE_SYS,
                        ORDRE_TYPE = itemDetail.RECEIPT_TYPE_SC,
                        ORDRE_TYPE_SC = item.Where(a => { return a.ORDER_TYPE == itemDetail.RECEIPT_TYPE_SC; }).Select(a => { return a.ORDER_TYPE_SC; })?.FirstOrDefault(),
                        COST_STATUS = "10",
                        WMS_ORDER_ID = itemDetail.RECEIPT_ID,
                        WMS_LINE_ID = itemDetail.LINE_ID,
                        ERP_ORDER_ID = itemDetail.EXTERNAL_RECEIPT_ID,
                        ERP_ORDER_ID2 = itemDetail.EXTERNAL_RECEIPT_ID2,
                        COST_TYPE = cost_type,
                        ORDER_DATA = itemDetail.RECEIPT_DATE,
                        ORDER_STATUS = itemDetail.RECEIPT_STATUS_SC == 40 ? "收货" : "",
                        OWNER_ID = itemDetail.OWNER_ID,
                        SKU_ID = itemDetail.SKU_ID,
                        SKU_NAME = itemDetail.SKU_NAME,
                        SKU_QTY = itemDetail.RECEIVED_QTY,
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
                        VOLUME = price.volume,
                        GROSS_WEIGHT = price.gross_weight,
                        NET_WEIGHT = price.net_weight,
                        TOTAL_GROSS_WEIGHT = price.total_gross_weight,
                        TOTAL_NET_WEIGHT = price.total_net_weight,
                        TOTAL_VOLUME_TON = price.total_volume_ton,
                        TOTAL_GROSS_WEIGHT_TON = price.total_gross_weight_ton,
                        TOTAL_NET_WEIGHT_TON = price.total_net_weight_ton,
                        UNIT_PRICE = price.unit_price,
                        AMOUNT_PRICE = Math.Round(price.amount_price.Value, 2), //单位价格  品类1合计重量吨*单位价格 品类2合计体积*单位价格
                        TAX_INCLUDED_PRICE = tax_included_price,
                        TAX_INCLUDED_AMOUNT = Math.Round(tax_included_amount.Value, 2),
                        OU = receipt.R_UDF14,
                        VENDOR_ID = receipt.CARRIER_ID,
                        CARRIER_REF = receipt.CARRIER_REF,
                        TRANSPORT_MODE_ID = receipt.TRANSPORT_MODE_ID,
                        SUBMIT_BY = user.UserName,
                        SUBMIT_DATE = DateTime.Now,
                        ERP_SHIPMENT_NO = itemDetail.PO_ID,
                    });
                }

            }
            // Records come back in the order of the queried receipt lines; nothing is saved here.
            return costs;
        }
    }
}
