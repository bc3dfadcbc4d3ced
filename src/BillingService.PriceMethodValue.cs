/*
 * Works out a billing amount by summing one named numeric field of a billing document, read by
 * reflection. The price method's VALUE_TABLE picks the header and detail DTO types, and
 * VALUE_FIELD names the property to read. GetValue first looks for that property on the header
 * type. If the header lacks it, GetValue sums the property over the header's detail list instead.
 * GetModelName returns the name of the first type in a list that declares a given property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common.ApplicationService;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 计费服务
    /// </summary>
    public partial class BillingService : BaseService, IAppService
    {
        //开放公式
        private decimal CalValueByPriceMethodByentityDb(DbContext context, billing_price_method priceMethodModel, PriceMethodPara para, BillingChargeParameters bcParam)
        {
            decimal value = decimal.Zero;
            // A null or empty VALUE_TABLE gives zero without reading the billing entity.
            if (!string.IsNullOrEmpty(priceMethodModel.VALUE_TABLE))
            {
                //取值表
                switch (priceMethodModel.VALUE_TABLE.Trim().ToUpper())
                {
                    // Header and detail table names share one type pair, because GetValue checks
                    // the header before falling back to the details.
                    case "RECEIPT":
                    case "RECEIPT_DETAIL":
                        // The as-cast gives null when the billing entity is of another type, and
                        // that null is passed on to GetValue as t.
                        ReceiptEditDTO receiptEditDTO = bcParam.objBillingEntityDB as ReceiptEditDTO;
                        value = GetValue<ReceiptEditDTO, ReceiptDetailEditDTO>(receiptEditDTO, priceMethodModel.VALUE_FIELD);
                        break;
                    case "RECEIPT_DETAIL_HISTORY":
                        // Same receipt header as above, but the sum falls back to a list of
                        // ReceiptDetailHistoryEditDTO rows.
                        ReceiptEditDTO receiptEditDTO1 = bcParam.objBillingEntityDB as ReceiptEditDTO;
                        value = GetValue<ReceiptEditDTO, ReceiptDetailHistoryEditDTO>(receiptEditDTO1, priceMethodModel.VALUE_FIELD);
                        break;
                    case "SHIPPING_ORDER":
                    case "SHIPPING_ORDER_DETAIL":
                        ShippingOrderEditDTO shippingOrderEditDTO = bcParam.objBillingEntityDB as ShippingOrderEditDTO;
                        value = GetValue<ShippingOrderEditDTO, ShippingOrderDetailEditDTO>(shippingOrderEditDTO, priceMethodModel.VALUE_FIELD);
                        break;
                    case "SHIPPING_PICK_DETAIL":
                        ShippingOrderEditDTO shippingOrderEditDTO1 = bcParam.objBillingEntityDB as ShippingOrderEditDTO;
                        value = GetValue<ShippingOrderEditDTO, ShippingPickDetailEditDTO>(shippingOrderEditDTO1, priceMethodModel.VALUE_FIELD);
                        break;
                    case "INV_OTRANSFER_DETAIL":
                    case "INV_OTRANSFER":
                        InvOtransferEditDTO invOtransferEditDTO = bcParam.objBillingEntityDB as InvOtransferEditDTO;
                        value = GetValue<InvOtransferEditDTO, InvOtransferDetailEditDTO>(invOtransferEditDTO, priceMethodModel.VALUE_FIELD);
                        break;
                    case "INV_OTRANSFER_OPICK_DETAIL":
                        InvOtransferEditDTO invOtransferEditDTO1 = bcParam.objBillingEntityDB as InvOtransferEditDTO;
                        // Pick-detail rows are matched by a List of
                        // InvOtransferOpickDetailQueryDTO, not an edit DTO.
                        value = GetValue<InvOtransferEditDTO, InvOtransferOpickDetailQueryDTO>(invOtransferEditDTO1, priceMethodModel.VALUE_FIELD);
                        break;
                    case "OG_REPORT":
                        OgReportEditDTO ogReportEditDTO = bcParam.objBillingEntityDB as OgReportEditDTO;
                        value = GetValue<OgReportEditDTO, OgReportDetailEditDTO>(ogReportEditDTO, priceMethodModel.VALUE_FIELD);
                        break;
                }
                return value;
            }
            return decimal.Zero;
        }
        /// <summary>
        /// 汇总实体对象表头或表身中指定字段的值
        /// </summary>
        private decimal GetValue<T, CT>(T t, string vFleld)
        {
            decimal value = decimal.Zero;
            var pis = typeof(T).GetProperties();
            //查询表头
            var selePropty = pis.Where(q => q.Name == vFleld).ToList();
            if (selePropty != null && selePropty.Count > 0)
            {
                foreach (var item in selePropty)
                {
                    var data = item.GetValue(t, null);
                    // Null values and values whose text is empty are skipped.
                    if (data != null && !string.IsNullOrEmpty(data.ToString()))
                    {
                        // Each value is converted to text and parsed with decimal.Parse under the
                        // current culture, so text that is not a number throws FormatException.
                        // For example, a header QTY of 12.5 returns 12.5.
                        value += decimal.Parse(data.ToString());
                    }
                }
                return value;
            }
            else //查询表身
            {
                // The detail list is the first property whose type is exactly List<CT>; any other
                // collection type is not matched.
                PropertyInfo pi = pis.FirstOrDefault(f => f.PropertyType == typeof(List<CT>));
                if (pi != null)
                {
                    var dataList = pi.GetValue(t, null) as List<CT>;
                    if (dataList != null)
                    {
                        var selePropty1 = typeof(CT).GetProperties().Where(q => q.Name == vFleld).ToList();
                        if (selePropty1 != null && selePropty1.Count > 0)
                        {
                            // Rows are summed in order. For example, QTY values 3, 4 and null
                            // across three rows give 7.
                            foreach (var row in dataList)
                            {
                                foreach (var item in selePropty1)
                                {
                                    var data = item.GetValue(row, null);
                                    if (data != null && !string.IsNullOrEmpty(data.ToString()))
                                    {
                                        value += decimal.Parse(data.ToString());
                                    }
                                }
                            }
                            return value;
                        }
                    }
                }
            }
            // Zero is returned when neither the header nor the detail type has the field, or when
            // the list property is missing or null.
            return value;
        }
        private string GetModelName(string field, List<Type> oraTypes)
        {
            // A null type list or an empty field name gives null rather than a type name.
            if (oraTypes == null || string.IsNullOrEmpty(field)) { return null; }
            foreach (var item in oraTypes)
            {
                if (item.GetProperty(field) != null)
                {
                    return item.Name;
                }
            }
            // When no type declares the field, the first type's name is returned. An empty list
            // makes First throw InvalidOperationException.
            return oraTypes.First().Name;
        }
    }
}
