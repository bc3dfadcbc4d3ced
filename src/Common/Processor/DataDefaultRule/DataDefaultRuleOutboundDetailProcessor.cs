/*
 * Sets up default-rule processing for shipping-order detail lines, constrained by the order,
 * detail, customer and SKU tables. Callers pass order, detail, SKU and customer edit DTOs to the
 * Set methods. Each Set method registers its DTO through SetConditionProcessorData, and all but
 * the customer one also extend the shared fromDatas with a derived map. GetPrimaryData supplies
 * order-level rows for a detail line, keyed by SHIPPING_ORDER_ID.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.DataDefaultRule
{
    public class DataDefaultRuleOutboundDetailProcessor : DataDefaultRuleAbstractDetailProcessor
    {
        public DataDefaultRuleOutboundDetailProcessor(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override string Type => "OutboundDetail";

        /// <summary>
        /// A fresh four-name list is built on each read; unlike the inbound detail processor, no
        /// setter can override it.
        /// </summary>
        protected override List<string> ConstraintsTableNames => new List<string>
        {
            "SHIPPING_ORDER",
            "SHIPPING_ORDER_DETAIL",
            "CUSTOMER",
            "SKU"
        };

        protected override IEnumerable<string> CurrentTableNames
        {
            get
            {
                return new[]
                {
                    "SHIPPING_ORDER_DETAIL",
                    "SHIPPING_DETAIL_LOT",
                    "SHIPPING_DETAIL_UDF"
                };
            }
        }

        protected override string PrimaryOrderType => "Outbound";

        public void SetShippingOrderDetailData(ShippingOrderDetailEditDTO detail)
        {
            SetConditionProcessorData(detail);
            // fromDatas is passed into DefAddRange and replaced by its result, so data from
            // earlier Set calls goes in with the new map.
            fromDatas = CommonMethod.DefAddRange(fromDatas, CommonMethod.GetDefShippingOrderDetailData(detail));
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
            // Customer data goes only to the condition processor; nothing is added to fromDatas.
            SetConditionProcessorData(customer);
        }

        protected override object GetPrimaryData<T>(T item, string tableName)
        {
            // The key is fixed to SHIPPING_ORDER. A non-null result is returned even when
            // tableName names the trade-partner, UDF or transport table.
            var keyData = GetPrimaryDataByProcessorDataKey("SHIPPING_ORDER");
            if (keyData != default(object))
            {
                return keyData;
            }

            // A null item, or any other item type, returns null.
            if (!(item is ShippingOrderDetailEditDTO shippingOrderDetailEditDTO))
            {
                return null;
            }
            // Every order-side table is looked up by the same SHIPPING_ORDER_ID, compared after
            // ToUpper.
            switch (tableName.ToUpper())
            {
                case "SHIPPING_ORDER":
                    return crud.GetByID<shipping_order>(shippingOrderDetailEditDTO.SHIPPING_ORDER_ID);
                case "SHIPPING_TRADE_PARTNER":
                    return crud.GetByID<shipping_trade_partner>(shippingOrderDetailEditDTO.SHIPPING_ORDER_ID);
                case "SHIPPING_UDF":
                    return crud.GetByID<shipping_udf>(shippingOrderDetailEditDTO.SHIPPING_ORDER_ID);
                case "SHIPPING_TRANSPORT":
                    return crud.GetByID<shipping_transport>(shippingOrderDetailEditDTO.SHIPPING_ORDER_ID);
                // Any other name, CUSTOMER and SKU included, throws a BusinessException.
                default:
                    throw new BusinessException(string.Format(C.R("Outbound_001250"), C.R("INV_TRANSFER_DETAIL"), tableName));
            }
        }
    }
}
