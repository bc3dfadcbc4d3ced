/*
 * Rule processor for shipping stock-up detail, type "StockupDetail". It checks constraints on the
 * shipping order, order detail, customer and SKU, and declares no current tables. The setters pass
 * each record to the condition processor. Every setter except SetCustomerData also merges source
 * data into fromDatas. GetSkuId and GetPrimaryData read their keys from a shipping_stockup_detail
 * item, and GetPrimaryData prefers processor data registered under the requested table name.
 */
using Quantum;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebMVC;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultRule
{
    public class DataDefaultRuleStockupDetailProcessor : DataDefaultRuleAbstractDetailProcessor
    {
        public DataDefaultRuleStockupDetailProcessor(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override string Type => "StockupDetail";


        protected override List<string> ConstraintsTableNames => new List<string>()
        {
            "SHIPPING_ORDER",
            "SHIPPING_ORDER_DETAIL",
            "CUSTOMER",
            "SKU",
        };


        /// <summary>
        /// The empty array means this processor declares no current table names.
        /// </summary>
        protected override IEnumerable<string> CurrentTableNames => new string[] { };

        protected override string PrimaryOrderType => "StockupDetail";

        /// <summary>
        /// 出库单明细
        /// </summary>
        /// <param name="detail"></param>
        public void SetShippingOrderDetailData(ShippingOrderDetailEditDTO detail)
        {
            SetConditionProcessorData(detail);
            fromDatas = CommonMethod.DefAddRange(fromDatas, CommonMethod.GetDefShippingOrderDetailData(detail));
        }

        /// <summary>
        /// 出库备货明细
        /// </summary>
        /// <param name="detail"></param>
        public void SetShippingOrderStockupDetailData(shipping_stockup_detail detail)
        {
            SetConditionProcessorData(detail);
            // The stock-up row is stored under its own type so its fields can serve as
            // default-value sources.
            fromDatas = CommonMethod.DefAddRange(fromDatas, new Dictionary<Type, object>()
            {
                { typeof(shipping_stockup_detail), detail }
            });
        }
        public void SetSkuData(SkuEditDTO sku)
        {
            SetConditionProcessorData(sku);
            fromDatas = CommonMethod.DefAddRange(fromDatas, CommonMethod.GetDefSkuData(sku));
        }
        /// <summary>
        /// 出库单
        /// </summary>
        /// <param name="order"></param>
        public void SetShippingOrderData(ShippingOrderEditDTO order)
        {
            SetConditionProcessorData(order);
            fromDatas = CommonMethod.DefAddRange(fromDatas, CommonMethod.GetDefShippingOrderData(order));
        }

        /// <summary>
        /// 客户
        /// </summary>
        /// <param name="customer"></param>
        public void SetCustomerData(CustomerEditDTO customer)
        {
            // Customer data takes part only in condition checks; no source data is merged.
            SetConditionProcessorData(customer);
        }


        protected override string GetSkuId<T>(T item)
        {
            // The SKU id comes only from a shipping_stockup_detail; any other item type, or null,
            // yields null.
            return (item as shipping_stockup_detail)?.SKU_ID;
        }

        protected override object GetPrimaryData<T>(T item, string tableName)
        {
            // Data registered under the requested table name wins over a database load.
            var orderData = GetPrimaryDataByProcessorDataKey(tableName);
            if (orderData == null)
            {
                // Database fallback needs the stock-up row's order and line keys, so other item
                // types get null.
                if (!(item is shipping_stockup_detail detail))
                {
                    return null;
                }
                // Upper-casing lets table names match in any letter case.
                string upperTableName = tableName.ToUpper();

                switch (upperTableName)
                {
                    case "SHIPPING_ORDER":
                        // Header-level tables load by SHIPPING_ORDER_ID only.
                        return crud.GetByID<shipping_order>(detail.SHIPPING_ORDER_ID);
                    case "SHIPPING_TRADE_PARTNER":
                        return crud.GetByID<shipping_trade_partner>(detail.SHIPPING_ORDER_ID);
                    case "SHIPPING_TRANSPORT":
                        return crud.GetByID<shipping_transport>(detail.SHIPPING_ORDER_ID);
                    case "SHIPPING_UDF":
                        return crud.GetByID<shipping_udf>(detail.SHIPPING_ORDER_ID);
                    case "SHIPPING_ORDER_DETAIL":
                        // Line-level tables use SHIPPING_ORDER_ID plus ORDER_LINE_ID; for example,
                        // order "S1" line "2" loads that one order line.
                        return crud.GetByID<shipping_order_detail>(detail.SHIPPING_ORDER_ID, detail.ORDER_LINE_ID);
                    case "SHIPPING_DETAIL_LOT":
                        return crud.GetByID<shipping_detail_lot>(detail.SHIPPING_ORDER_ID, detail.ORDER_LINE_ID);
                    case "SHIPPING_DETAIL_UDF":
                        return crud.GetByID<shipping_detail_udf>(detail.SHIPPING_ORDER_ID, detail.ORDER_LINE_ID);
                    default:
                        // Table names outside this list, SHIPPING_PICK_DETAIL included, raise a
                        // BusinessException that includes the name.
                        throw new BusinessException(string.Format(C.R("Outbound_001250"), C.R("Outbound_Wave_000268"), tableName));
                }
            }
            return orderData;
        }
    }
}
