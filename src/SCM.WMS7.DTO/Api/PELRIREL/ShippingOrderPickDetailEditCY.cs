/*
 * Holds one pick line for editing as text keys plus four nullable decimal quantities, with no
 * logic tying the quantities together.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.PELRIREL
{
    public class ShippingOrderPickDetailEditCY
    {
        /// <summary>
        /// The quantities are nullable, so arithmetic on them gives null when any operand is unset:
        /// ORDER_QTY 10 minus an unset PICKED_QTY yields null, not 10.
        /// </summary>
        public decimal? ALLOCATED_QTY { get; set; }
        public decimal? ORDER_QTY { get; set; }
        public string ORDER_STATUS_SC { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public string PICK_ID { get; set; }
        public decimal? SHIPPED_QTY { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SOD_UDF11 { get; set; }
        public string SOD_UDF16 { get; set; }
        public string SOD_UDF30 { get; set; }
    }
}
