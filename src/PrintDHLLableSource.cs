/*
 * Builds the label data for one carton of a shipping order. GetPrintSource first checks the
 * carton's packing remark and, if it holds anything, returns only the two URLs parsed from it.
 * Otherwise it merges five sources into one PrintLableDTO: the warehouse config, the order's
 * transport and UDF rows, the passed trade partner and carrier, and the carton's packing lines.
 * GetOrderAmount and IsBulkGoods each reload the carton's packing lines by packing id and carton
 * number; GetPrintSource calls them for the cash-on-delivery total and the bulk flag.
 */
namespace SCM.WMS7.Service
{
    using Quantum.Applications.ThirdPartyOutPutService;
    using Quantum.Applications.ThirdPartyOutPutService.DHL;
    using Quantum.Applications.ThirdPartyOutPutService.DHL.Short;
    using SCM.WMS7.DTO.Print;
    using Quantum.FrameWorkCore;
    using SCM.Contract.ConvertValue;
    using Quantum.FrameWorkCore.ConvertValue;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.Log;
    using Quantum.FrameWorkCore.WebUI;
    using SCM.Contract.WebWork.DTO;
    using SCM.WMS7.Model.Models;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Quantum.Framework;
    using System.Text.RegularExpressions;
    using Newtonsoft.Json;
    using Quantum.FrameWorkCore.BaseClass.Service;
    using SCM.WMS7.DTO.Other;
    using Microsoft.EntityFrameworkCore;
    using SCM.RoleManage.DTO;
    using SCM.WMS7.Service.IService;
    using SCM.WMS7.Service.Common;

    public class PrintDHLLableSource : IPrintLableSource
    {
        /// <summary>
        /// Repository behind every lookup in this class, set once by the constructor.
        /// </summary>
        private CrudRepositoryBase _crud;
        public PrintDHLLableSource(CrudRepositoryBase crud)
        {
            _crud = crud;
        }

        public PrintLableDTO GetPrintSource(PrintLableQueryDTO printLableQueryDTO, shipping_trade_partner shippingTradePartner, carrier carrier)
        {
            PrintLableDTO printLabel = new PrintLableDTO();
            try
            {
                LogEx.LogInfo(C.R("Print_000550"));
                // The packing detail is fetched by packing id plus carton number, and the packing
                // lines are filtered by the same pair, so both describe one carton.
                shipping_packing_detail packingDetail = _crud.GetByID<shipping_packing_detail>(printLableQueryDTO.PackingId, printLableQueryDTO.CartonNo);
                List<shipping_packing_detail_list> packingDetailLists = _crud.GetByQuery<shipping_packing_detail_list>(x => x.SHIPPING_PACKING_ID == printLableQueryDTO.PackingId && x.CARTON_NO == printLableQueryDTO.CartonNo, true, false);

                // A non-empty remark short-circuits the whole build: a fresh DTO carrying only the
                // two URLs is returned, with no warehouse, customer or export data. Each
                // lookbehind pattern takes the text after its key up to the next semicolon,
                // ignoring case; for the remark LABLE_URL:x;EXPORT_LABEL_URL:y the result is x and
                // y, and a missing key yields an empty string.
                if (!string.IsNullOrEmpty(packingDetail.SPD_REMARK))
                {
                    string lablePattern = @"(?<=LABLE_URL:)([^;]*)";
                    string exportLablePattern = @"(?<=EXPORT_LABEL_URL:)([^;]*)";
                    PrintLableDTO printMultDHLLabel = new PrintLableDTO();
                    printMultDHLLabel.LABLE_URL = Regex.Match(packingDetail.SPD_REMARK, lablePattern, RegexOptions.IgnoreCase).Value;
                    printMultDHLLabel.EXPORT_LABEL_URL = Regex.Match(packingDetail.SPD_REMARK, exportLablePattern, RegexOptions.IgnoreCase).Value;
                    return printMultDHLLabel;
                }
                shipping_order shippingOrder = _crud.GetByID<shipping_order>(printLableQueryDTO.ShippingOrderId);
                shipping_udf shippingUdf = _crud.GetByID<shipping_udf>(printLableQueryDTO.ShippingOrderId);
                LogEx.LogInfo(C.R("Print_000551"));
                LogEx.LogInfo(shippingOrder.WH_ID);
                WHConfigQueryDTO whConfig = null;
                // A failed config lookup is only logged here; the null check below then turns it
                // into an exception.
                try
                {
                    whConfig = CommonMethod.GetWHConfigByWHGID(shippingOrder.WH_ID);
                    LogEx.LogInfo(JsonConvert.SerializeObject(whConfig));
                }
                catch (Exception ex)
                {
                    LogEx.LogError(C.R("Print_000552") + "message" + ex.Message + "StackTrace " + ex.StackTrace);
                }
                

                if (whConfig == null)
                {
                    throw new Exception(C.R("Print_000553"));
                }
                LogEx.LogInfo(C.R("Print_000554"));

                // SHIPMENT_DATE keeps the DTO's default when the carton has no review date.
                if (packingDetail.REVIEW_DATE.HasValue)
                {
                    printLabel.SHIPMENT_DATE = packingDetail.REVIEW_DATE.Value;
                }
                // Every packing line appends its SKU and a comma to a string that starts as null,
                // so lines A, A, B give A,A,B, with the duplicate and the trailing comma kept.
                foreach (var p in packingDetailLists)
                {
                    printLabel.SKU_ID = (printLabel.SKU_ID + p.SKU_ID) + ",";
                }
                printLabel.SHIPPER_NAME = whConfig.CONTACT;
                printLabel.SHIPPER_ZIP = whConfig.WHCONFIGUDF9;
                printLabel.SHIPPER_STREET_NUMBER = whConfig.WHCONFIGUDF10;
                printLabel.SHIPPER_EMAIL = whConfig.WHCONFIGUDF8;
                printLabel.SHIPPER_PHONE = whConfig.PHONE;
                // Only a PAYMENT_TERM_SC of exactly Cod, compared case-sensitively, marks cash on
                // delivery with 0. A missing transport row, an empty term or any other value gives
                // 1.
                if (shippingOrder.shipping_transport != null && !string.IsNullOrEmpty(shippingOrder.shipping_transport.PAYMENT_TERM_SC))
                {
                    printLabel.CASH_ON_DELIVERY = shippingOrder.shipping_transport.PAYMENT_TERM_SC == "Cod" ? "0" : "1";
                }
                else
                {
                    printLabel.CASH_ON_DELIVERY = "1";
                }
                // The amount to collect is computed only for cash-on-delivery cartons; otherwise
                // ORDER_AMOUNT stays at its default.
                if (printLabel.CASH_ON_DELIVERY == "0")
                {
                    printLabel.ORDER_AMOUNT = (GetOrderAmount(printLableQueryDTO, shippingOrder.OWNER_ID));
                }
                printLabel.SHIPPER_COUNTRY = whConfig.COUNTRY;
                printLabel.SHIPPER_ADDRESS = whConfig.ADDRESS;
                printLabel.SHIPPER_CITY = whConfig.CITY;
                // Each extra customer name is copied only when the UDF row exists and that value
                // is non-empty.
                if (shippingUdf != null)
                {
                    if (!string.IsNullOrEmpty(shippingUdf.SO_UDF7))
                    {
                        printLabel.CUSTOMER_NAME1 = shippingUdf.SO_UDF7;
                    }
                    if (!string.IsNullOrEmpty(shippingUdf.SO_UDF8))
                    {
                        printLabel.CUSTOMER_NAME2 = shippingUdf.SO_UDF8;
                    }
                }
                printLabel.CUSTOMER_ADDRESS = shippingTradePartner.CUSTOMER_ADDRESS;
                printLabel.CUSTOMER_REF = shippingTradePartner.CUSTOMER_REF;
                printLabel.CUSTOMER_NAME = shippingTradePartner.CUSTOMER_NAME;
                printLabel.CUSTOMER_ZIP = shippingTradePartner.CUSTOMER_ZIP;
                printLabel.CUSTOMER_COUNTRY = shippingTradePartner.CUSTOMER_COUNTRY;
                printLabel.CUSTOMER_CITY = shippingTradePartner.CUSTOMER_FAX;
                printLabel.SHIPPING_ORDER_ID = shippingTradePartner.SHIPPING_ORDER_ID;
                printLabel.INTERFACE_SETTING = carrier.INTERFACE_SETTING;
                printLabel.CUSTOMER_EMAIL = shippingTradePartner.CUSTOMER_EMAIL;

                printLabel.INTERFACE_URL = carrier.INTERFACE_URL;
                // Gross weight comes from the carton's theoretical weight, not from the packing
                // lines.
                printLabel.TOTAL_GROSS_WGT = packingDetail.THEORY_WEIGHT;
                printLabel.CALL_NAME = carrier.WAYBILL_CALL_NAME;
                printLabel.SHIPPING_PACKING_ID = printLableQueryDTO.PackingId;
                printLabel.CARTON_NO = printLableQueryDTO.CartonNo;
                LogEx.LogInfo(C.R("Print_000555"));

                // Export documents are built only when the customer country is neither DE nor DEU,
                // compared exactly. Any other value, including lowercase de or an empty value,
                // gets the list.
                if (printLabel.CUSTOMER_COUNTRY != "DE" && printLabel.CUSTOMER_COUNTRY != "DEU")
                {
                    printLabel.EXPORT_DOCUMENT = new List<ExportDocumentDTO>();
                    var skuIds = packingDetailLists.Select(x => x.SKU_ID).Distinct();
                    // Order detail lines for the carton's distinct SKUs in this shipping order are
                    // loaded in one query, then matched in memory per SKU.
                    var orderDetails = _crud.GetByQuery<shipping_order_detail>(x => skuIds.Contains(x.SKU_ID) && x.SHIPPING_ORDER_ID == printLableQueryDTO.ShippingOrderId, true, false);
                    foreach (var info in skuIds)
                    {
                        // Name, weight and price come from the first order detail line for the
                        // SKU. Quantity sums all packing lines for it, so packing lines of 2 and 3
                        // give Amount 5.
                        shipping_order_detail detail = orderDetails.Where(x => x.SKU_ID == info).ToList().FirstOrDefault();
                        var packingInfo = packingDetailLists.Where(x => x.SKU_ID == info);
                        ExportDocumentDTO exportDocument = new ExportDocumentDTO();
                        exportDocument.SKU_ID = info;
                        exportDocument.SKU_NAME = detail.SKU_NAME;
                        exportDocument.WEIGHT_IN_KG = detail.GROSS_WGT.Value;
                        if (detail.UNIT_PRICE.HasValue)
                        {
                            // The unit price is divided by 1.19, so 11.90 gives a customs value of
                            // 10.00; a missing price gives 0.
                            exportDocument.CUSTOMS_VALUE = detail.UNIT_PRICE.Value / 1.19M;
                        }
                        else
                        {
                            exportDocument.CUSTOMS_VALUE = 0;
                        }
                        exportDocument.Amount = packingInfo.Sum(x => x.PACKING_QTY).Value;
                        printLabel.EXPORT_DOCUMENT.Add(exportDocument);

                    }
                }
                LogEx.LogInfo(C.R("Print_000556"));
                printLabel.IS_BULK_GOODS = IsBulkGoods(printLableQueryDTO, shippingOrder.OWNER_ID);
            }
            catch (Exception ex)
            {
                // Any failure in the build, including the config check above, surfaces as a new
                // exception. Its text is a resource string followed by the original stack trace,
                // without the original message.
                throw new Exception(C.R("Print_000557") + ex.StackTrace);
            }
            return printLabel;
        }
        /// <summary>
        /// Sums quantity times unit price over the carton's packing lines, e.g. 2 x 10.00 + 1 x
        /// 5.50 = 25.50. Any error is logged and rethrown, so the label fails instead of carrying
        /// a zero COD amount.
        /// </summary>
        public decimal GetOrderAmount(PrintLableQueryDTO printLableQueryDTO, string OwnerID)
        {
            decimal orderAmount = 0m;
            try
            {
                // The carton's lines are reloaded here rather than passed in, using the same
                // packing id and carton number as GetPrintSource.
                List<shipping_packing_detail_list> packingDetailLists = _crud.GetByQuery<shipping_packing_detail_list>(x => x.SHIPPING_PACKING_ID == printLableQueryDTO.PackingId && x.CARTON_NO == printLableQueryDTO.CartonNo, true, false);
                var skuIds = packingDetailLists.Select(x => x.SKU_ID);
                var orderDetails = _crud.GetByQuery<shipping_order_detail>(x => skuIds.Contains(x.SKU_ID) && x.SHIPPING_ORDER_ID == printLableQueryDTO.ShippingOrderId, true, false);
                // Iterating packing lines rather than distinct SKUs means a SKU on two lines is
                // added twice, each with its own line's quantity. Both times it is priced at the
                // first matching order detail line's unit price.
                foreach (var info in packingDetailLists)
                {
                    shipping_order_detail detail = orderDetails.Where(x => x.SKU_ID == info.SKU_ID).ToList().FirstOrDefault();
                    orderAmount = orderAmount + (info.PACKING_QTY.Value * detail.UNIT_PRICE.Value);
                }
            }
            catch (Exception ex)
            {
                LogEx.LogError(C.R("Print_000558") + ex.Message);
                throw;
            }
            return orderAmount;
        }
        /// <summary>
        /// Reports whether any SKU packed in the carton has a sku_rule for the given owner with
        /// IS_BULK_GOODS equal to Y; for SKUs A and B it is true if either has such a rule. A
        /// failed query is logged and yields false, so the label still builds without the flag.
        /// </summary>
        public bool IsBulkGoods(PrintLableQueryDTO printLableQueryDTO, string OwnerID)
        {
            try
            {
                List<shipping_packing_detail_list> packingDetailLists = _crud.GetByQuery<shipping_packing_detail_list>(x => x.SHIPPING_PACKING_ID == printLableQueryDTO.PackingId && x.CARTON_NO == printLableQueryDTO.CartonNo, true, false);
                var skuIds = packingDetailLists.Select(x => x.SKU_ID);
                return _crud.GetByQuery<sku_rule>(x => skuIds.Contains(x.SKU_ID) && x.OWNER_ID == OwnerID && x.IS_BULK_GOODS == "Y", true, false).Any();
            }
            catch (Exception ex)
            {
                LogEx.LogError(C.R("Print_000559") + ex.Message);
            }
            return false;
        }
    }
}
