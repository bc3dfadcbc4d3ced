/*
 * Holds one order line's extra-field values: the key fields LINE_ID, SHIPPING_ORDER_ID and SKU_ID,
 * thirty SOD_UDF slots, five plain UDF slots, a remark, a status text and audit stamps. It has no
 * logic: values arrive by mapping and are read by whatever receives the list.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    /// <summary>An order line's UDF row: ShippingDTOOperationLimitProcessor maps shipping_detail_udf rows onto it (Map&lt;List&lt;shipping_detail_udf&gt;, List&lt;ShippingOrderDetailUdfEditDTO&gt;&gt;) for the operation limit rules, so it carries the table's columns.</summary>
    public class ShippingOrderDetailUdfEditDTO
    {
        public decimal LINE_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        /// <summary>
        /// ORDER_STATUS_SC is a string here, while ShippingOrderShippedEditDTO and
        /// ShippingPalletPlanEditDTO type their ORDER_STATUS_SC as int, so a value moved between
        /// them needs converting.
        /// </summary>
        public string ORDER_STATUS_SC { get; set; }
        public string SOD_REMARK { get; set; }
        /// <summary>
        /// The SOD_UDF slots are declared in text order (1, 10–19, 2, 20–29, 3, 30, 4–9), so look a
        /// slot up by its name and not by its position.
        /// </summary>
        public string SOD_UDF1 { get; set; }
        public string SOD_UDF10 { get; set; }
        public string SOD_UDF11 { get; set; }
        public string SOD_UDF12 { get; set; }
        public string SOD_UDF13 { get; set; }
        public string SOD_UDF14 { get; set; }
        public string SOD_UDF15 { get; set; }
        public string SOD_UDF16 { get; set; }
        public string SOD_UDF17 { get; set; }
        public string SOD_UDF18 { get; set; }
        public string SOD_UDF19 { get; set; }
        public string SOD_UDF2 { get; set; }
        public string SOD_UDF20 { get; set; }
        public string SOD_UDF21 { get; set; }
        public string SOD_UDF22 { get; set; }
        public string SOD_UDF23 { get; set; }
        public string SOD_UDF24 { get; set; }
        public string SOD_UDF25 { get; set; }
        public string SOD_UDF26 { get; set; }
        public string SOD_UDF27 { get; set; }
        public string SOD_UDF28 { get; set; }
        public string SOD_UDF29 { get; set; }
        public string SOD_UDF3 { get; set; }
        public string SOD_UDF30 { get; set; }
        public string SOD_UDF4 { get; set; }
        public string SOD_UDF5 { get; set; }
        public string SOD_UDF6 { get; set; }
        public string SOD_UDF7 { get; set; }
        public string SOD_UDF8 { get; set; }
        public string SOD_UDF9 { get; set; }
        public string UDF1 { get; set; }
        public string UDF2 { get; set; }
        public string UDF3 { get; set; }
        public string UDF4 { get; set; }
        public string UDF5 { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
