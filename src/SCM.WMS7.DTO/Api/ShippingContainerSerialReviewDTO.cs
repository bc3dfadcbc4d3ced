/*
 * Reports the review of one serial number in a shipping container, with the SKU, customer and pack
 * data and both serial-level and container-level picked, reviewed and unreviewed quantities.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ShippingContainerSerialReviewDTO
    {
        public decimal? CONTAINER_REVIEW_QTY { get; set; }
        public decimal? CONTAINER_UNREVIEW_QTY { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        /// <summary>
        /// PICK_UDF9 carries a pick UDF column as text.
        /// </summary>
        public string PICK_UDF9 { get; set; }
        public string SERIAL_NO { get; set; }
        public decimal? SERIAL_PICKED_QTY { get; set; }
        public decimal? SERIAL_REVIEWED_QTY { get; set; }
        public string SHIPPING_CONTAINER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
    }
}
