/*
 * Extends ImportBaseDTO with an order's external id and shipments order code, an Id, and a result
 * Message and Type.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SalesShippingOrderDTO : SCM.WMS7.DTO.CustomsDeclaration.DRADERA.ImportBaseDTO
    {
        public string EXTERNAL_ORDER_ID { get; set; }
        public string Id { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// A bool?, so it has three states: true, false, and null when it is not set.
        /// </summary>
        public bool? Type { get; set; }
        public string shipments_order_code { get; set; }
    }
}
