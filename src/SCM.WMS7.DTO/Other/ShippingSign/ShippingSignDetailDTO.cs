/*
 * Describes one sign-off line for a shipment: order, pick and history ids, vendor, signer,
 * allocated, pack, shipped and signed quantities, a sign status with its description, and five UDF
 * strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other.ShippingSign
{
    public class ShippingSignDetailDTO
    {
        public DateTime? ALLOCATED_DATE { get; set; }
        public decimal? ALLOCATED_QTY { get; set; }
        /// <summary>
        /// Non-nullable long, so an unset row reads 0.
        /// </summary>
        public long Id { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string PICK_ID { get; set; }
        public string REMARK { get; set; }
        public decimal? SHIPPED_QTY { get; set; }
        public string SHIPPING_HISTORY_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SIGNER { get; set; }
        /// <summary>
        /// Nullable like the other quantities, so a missing sign quantity stays null rather than 0.
        /// </summary>
        public decimal? SIGN_QTY { get; set; }
        public string SIGN_STATUS { get; set; }
        public string SIGN_STATUS_DESCR { get; set; }
        public string UDF1 { get; set; }
        public string UDF2 { get; set; }
        public string UDF3 { get; set; }
        public string UDF4 { get; set; }
        public string UDF5 { get; set; }
        public string VENDOR_ID { get; set; }
        public string VENDOR_NAME { get; set; }
    }
}
