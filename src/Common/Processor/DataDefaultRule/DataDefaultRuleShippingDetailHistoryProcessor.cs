/*
 * Rule processor for shipping detail history, type "ShippingDetailHistory". It checks constraints
 * on the shipping order, order detail, customer and SKU, and has no current tables. Each setter
 * passes its record to the condition processor. Every setter except SetCustomerData also merges
 * source data into fromDatas, keyed by type. GetPrimaryData returns processor data registered
 * under the requested table name and otherwise loads the row through crud, using keys from a
 * shipping_detail_history item.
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
    public class DataDefaultRuleShippingDetailHistoryProcessor : DataDefaultRuleAbstractDetailProcessor
    {
        public DataDefaultRuleShippingDetailHistoryProcessor(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override string Type => "ShippingDetailHistory";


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

        protected override string PrimaryOrderType => "ShippingDetailHistory";


        public void SetShippingOrderDetailData(ShippingOrderDetailEditDTO detail)
        {
            SetConditionProcessorData(detail);
            fromDatas = CommonMethod.DefAddRange(fromDatas, CommonMethod.GetDefShippingOrderDetailData(detail));
        }

        public void SetShippingPickDetailData(shipping_pick_detail data)
        {
            SetConditionProcessorData(data);
            // The pick detail is stored under its own type so it can act as a source for default
            // values.
            fromDatas = CommonMethod.DefAddRange(fromDatas, new Dictionary<Type, object>() 
            {
                { typeof(shipping_pick_detail), data }
            });
        }

        public void SetShippingOrderDetailHistoryData(shipping_detail_history data)
        {
            SetConditionProcessorData(data);
            fromDatas = CommonMethod.DefAddRange(fromDatas, new Dictionary<Type, object>()
            {
                { typeof(shipping_detail_history), data }
            });
        }

        public void SetSkuData(SkuEditDTO sku)
        {
            SetConditionProcessorData(sku);
            fromDatas = CommonMethod.DefAddRange(fromDatas, CommonMethod.GetDefSkuData(sku));
        }


        public void SetShippingOrderData(ShippingOrderEditDTO order)
        {
            SetConditionProcessorData(order);
            fromDatas = CommonMethod.DefAddRange(fromDatas, CommonMethod.GetDefShippingOrderData(order));
        }

        public void SetCustomerData(CustomerEditDTO customer)
        {
            // Customer data takes part only in condition checks; it adds nothing to fromDatas.
            SetConditionProcessorData(customer);
        }


        protected override object GetPrimaryData<T>(T item, string tableName)
        {
            // The lookup key is the requested table name itself, so each table can have its own
            // registered data.
            var orderData = GetPrimaryDataByProcessorDataKey(tableName);
            if (orderData == null)
            {
                // Database fallback reads keys from a shipping_detail_history row; any other item
                // type gets null.
                if (!(item is shipping_detail_history detail))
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
                        // Line-level tables add ORDER_LINE_ID to the order id.
                        return crud.GetByID<shipping_order_detail>(detail.SHIPPING_ORDER_ID, detail.ORDER_LINE_ID);
                    case "SHIPPING_DETAIL_LOT":
                        return crud.GetByID<shipping_detail_lot>(detail.SHIPPING_ORDER_ID, detail.ORDER_LINE_ID);
                    case "SHIPPING_DETAIL_UDF":
                        return crud.GetByID<shipping_detail_udf>(detail.SHIPPING_ORDER_ID, detail.ORDER_LINE_ID);
                    case "SHIPPING_PICK_DETAIL":
                        // SHIPPING_PICK_DETAIL is served from the v_shipping_pick_list entity,
                        // keyed by PICK_ID.
                        return crud.GetByID<v_shipping_pick_list>(detail.PICK_ID);
                    default:
                        // Any table name not listed raises a BusinessException that includes the
                        // name.
                        throw new BusinessException(string.Format(C.R("Outbound_001250"), C.R("Outbound_Wave_000268"), tableName));
                }
            }
            return orderData;
        }
    }
}
