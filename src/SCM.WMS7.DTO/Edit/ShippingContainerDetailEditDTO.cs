/*
 * Lists the columns of one container detail row. These cover the container and order it belongs
 * to, the container it came from, the SKU, lot and owner, quantities, weights and volume, the mix
 * markers, UDF strings and audit fields. Each name is kept equal to its column, which is what lets
 * the mapping in the summary carry each value across.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    /// <summary>A container line to save: ShippingContainerService maps it onto the shipping_container_detail rows it adds (AutoMapperTool.Map&lt;List&lt;ShippingContainerDetailEditDTO&gt;, List&lt;shipping_container_detail&gt;&gt;), so it carries the table's columns.</summary>
    public class ShippingContainerDetailEditDTO
    {
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        /// <summary>
        /// Nullable, so null means no line number was given, which is distinct from 0.
        /// </summary>
        public decimal? LINE_ID { get; set; }
        /// <summary>
        /// SCONTAINER_QTY and REVIEW_QTY are nullable decimals, so an unset quantity stays null
        /// instead of 0.
        /// </summary>
        public decimal? SCONTAINER_QTY { get; set; }
        public string SHIPPING_CONTAINER_ID { get; set; }
        public string SHIPPING_FROM_CONTAINER_ID { get; set; }
        public string SHIPPING_FROM_CONTAINER_TYPE { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public decimal? TOTAL_GROSS_WGT { get; set; }
        public decimal? TOTAL_NET_WGT { get; set; }
        public decimal? TOTAL_VOLUME { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public string LOT { get; set; }
        public string OWNER_ID { get; set; }
        public string PICK_ID { get; set; }
        public decimal? REVIEW_QTY { get; set; }
        public string SCONTAINER_DUDF1 { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string WAVE_ID { get; set; }
        public string WH_ID { get; set; }
        public string CONTAINER_HEADER_ID { get; set; }
        public string IS_MIX_CONTAINER { get; set; }
        public string MIX_CONTAINER_FLAG { get; set; }
        public string SCONTAINER_DUDF10 { get; set; }
        public string SCONTAINER_DUDF2 { get; set; }
        public string SCONTAINER_DUDF3 { get; set; }
        public string SHIPPING_PICK_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
