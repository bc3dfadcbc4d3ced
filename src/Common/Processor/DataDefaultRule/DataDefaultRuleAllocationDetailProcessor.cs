/*
 * Applies data-default rules to shipping allocation (pick) details. Rule lines are selected by the
 * "AllocationDetail" type, and constraints may use only four shipping, customer and SKU tables.
 * Each setter stores its object for condition matching. Every setter except the customer one also
 * merges derived data into fromDatas for the default-value pass. GetPrimaryData returns the stored
 * object for a table, or else loads the shipping record linked to the pick detail. The setters
 * must run before GetDefaultSetting or SetDataDefault so that constraints see the data.
 */
using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultRule
{
    public class DataDefaultRuleAllocationDetailProcessor : DataDefaultRuleAbstractDetailProcessor
    {
        public DataDefaultRuleAllocationDetailProcessor(IWmsWorkContext unity) : base(unity)
        {

        }

        protected override string Type => "AllocationDetail";

        /// <summary>
        /// A constraint detail on any other table makes CheckConstraintsTableNames throw.
        /// </summary>
        protected override List<string> ConstraintsTableNames => new List<string> {
            "SHIPPING_ORDER",
            "SHIPPING_ORDER_DETAIL",
            "CUSTOMER",
            "SKU",
        };

        /// <summary>
        /// Empty, so IsCurrentData is false for every table, and no field setting reads from the
        /// item being filled.
        /// </summary>
        protected override IEnumerable<string> CurrentTableNames => new string[] { };

        protected override string PrimaryOrderType => "AllocationDetail";

        #region 外部提供的赋值方法
        public void SetShippingOrderAllocationDetailData(shipping_pick_detail detail)
        {
            // Throws ArgumentException unless shipping_pick_detail is mapped to a table name.
            SetConditionProcessorData(detail);
            // The DefAddRange result replaces fromDatas, with the pick detail under its own type.
            this.fromDatas = CommonMethod.DefAddRange(this.fromDatas
                , new Dictionary<Type, object>
                {
                    {typeof(shipping_pick_detail), detail}
                });
        }
        public void SetShippingOrderDetailData(ShippingOrderDetailEditDTO detail)
        {
            SetConditionProcessorData(detail);
            this.fromDatas = CommonMethod.DefAddRange(this.fromDatas, CommonMethod.GetDefShippingOrderDetailData(detail));
        }
        public void SetSkuData(SkuEditDTO sku)
        {
            SetConditionProcessorData(sku);
            this.fromDatas = CommonMethod.DefAddRange(this.fromDatas, CommonMethod.GetDefSkuData(sku));
        }
        public void SetShippingOrderData(ShippingOrderEditDTO order)
        {
            SetConditionProcessorData(order);
            this.fromDatas = CommonMethod.DefAddRange(this.fromDatas, CommonMethod.GetDefShippingOrderData(order));
        }

        public void SetCustomerData(CustomerEditDTO customer)
        {
            // The customer is used only for constraint matching; nothing is added to fromDatas.
            SetConditionProcessorData(customer);
        }
        #endregion

        /// <summary>
        /// Looks for a stored object first; that key lookup is case-sensitive. Otherwise the item
        /// must be a shipping_pick_detail, or null is returned. Order-level tables load by
        /// SHIPPING_ORDER_ID, and line-level tables by SHIPPING_ORDER_ID plus ORDER_LINE_ID.
        /// Example: "shipping_udf" with nothing stored becomes SHIPPING_UDF and loads shipping_udf
        /// by the order id.
        /// </summary>
        protected override object GetPrimaryData<T>(T item, string tableName)
        {
            var primaryData = GetPrimaryDataByProcessorDataKey(tableName);
            if (primaryData == null)
            {
                var detail = item as shipping_pick_detail;
                if (detail == null) return null;
                switch(tableName.ToUpper())
                {
                    case "SHIPPING_ORDER":
                        return crud.GetByID<shipping_order>(detail.SHIPPING_ORDER_ID);
                    case "SHIPPING_TRADE_PARTNER":
                        return crud.GetByID<shipping_trade_partner>(detail.SHIPPING_ORDER_ID);
                    case "SHIPPING_TRANSPORT":
                        return crud.GetByID<shipping_transport>(detail.SHIPPING_ORDER_ID);
                    case "SHIPPING_UDF":
                        return crud.GetByID<shipping_udf>(detail.SHIPPING_ORDER_ID);
                    case "SHIPPING_ORDER_DETAIL":
                        return crud.GetByID<shipping_order_detail>(detail.SHIPPING_ORDER_ID, detail.ORDER_LINE_ID);
                    case "SHIPPING_DETAIL_LOT":
                        return crud.GetByID<shipping_detail_lot>(detail.SHIPPING_ORDER_ID, detail.ORDER_LINE_ID);
                    case "SHIPPING_DETAIL_UDF":
                         return crud.GetByID<shipping_detail_udf>(detail.SHIPPING_ORDER_ID, detail.ORDER_LINE_ID);
                    // A table name outside the listed cases raises a localized BusinessException
                    // that names the table.
                    default: throw new BusinessException(string.Format(C.R("Outbound_001250"), 
                        C.R("WMS7BaseController_000108"), tableName));
                }
            }
            return primaryData;
        }
    }
}
