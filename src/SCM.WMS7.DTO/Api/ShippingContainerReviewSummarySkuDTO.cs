/*
 * Summarizes the review of a SKU in a shipping container, giving plain, TOTAL_ and TOTAL_SKU_
 * variants of the picked, reviewed and unreviewed quantities.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ShippingContainerReviewSummarySkuDTO
    {
        public string CUSTOMER_ID { get; set; }
        public decimal? REVIEWED_QTY { get; set; }
        public string SHIPPING_CONTAINER_ID { get; set; }
        public string SKU_ID { get; set; }
        /// <summary>
        /// Every quantity here is a nullable decimal, and adding a null yields null, so any sum
        /// must treat null as 0 explicitly.
        /// </summary>
        public decimal? TOTAL_MIXED_CASE_QTY { get; set; }
        public decimal? TOTAL_PICKED_QTY { get; set; }
        public decimal? TOTAL_REVIEWED_QTY { get; set; }
        public decimal? TOTAL_SKU_PICKED_QTY { get; set; }
        public decimal? TOTAL_SKU_REVIEWED_QTY { get; set; }
        public decimal? TOTAL_UNREVIEW_QTY { get; set; }
        public decimal? TOTAL_WHOLE_CASE_QTY { get; set; }
        public decimal? UNREVIEWED_QTY { get; set; }
    }
}
