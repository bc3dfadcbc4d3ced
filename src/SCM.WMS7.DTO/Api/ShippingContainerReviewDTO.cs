/*
 * Reports the review progress of one SKU in a shipping container: picked, reviewed and unreviewed
 * quantities with whole-case and mixed-case counts.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ShippingContainerReviewDTO
    {
        public string CUSTOMER_ID { get; set; }
        public decimal? MIXED_CASE_QTY { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public decimal? REVIEWED_QTY { get; set; }
        public string SHIPPING_CONTAINER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public decimal? UNREVIEW_QTY { get; set; }
        /// <summary>
        /// WHOLE_CASE_QTY is a nullable int while MIXED_CASE_QTY is a nullable decimal; nothing
        /// here ties UNREVIEW_QTY to the other quantities.
        /// </summary>
        public int? WHOLE_CASE_QTY { get; set; }
    }
}
