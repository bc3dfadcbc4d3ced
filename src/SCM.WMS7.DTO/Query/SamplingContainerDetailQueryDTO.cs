/*
 * One SKU line in a sampling container. It holds owner, SKU, pack and unit, the sampled, valuable
 * and container quantities, and the sampling result. It also records the order, pick, wave and lot
 * it relates to, plus free-text fields and audit stamps.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    /// <summary>A sampling container line: SamplingContainerService.SearchSamplingContainerDetail answers sampling_container_detail rows as this DTO (Mapper.Map&lt;List&lt;sampling_container_detail&gt;, List&lt;SamplingContainerDetailQueryDTO&gt;&gt;), so it carries the table's columns.</summary>
    public class SamplingContainerDetailQueryDTO
    {
        /// <summary>
        /// LINE_ID and every quantity here are nullable decimals, so null and 0 are distinct, and a
        /// sum has to treat nulls explicitly.
        /// </summary>
        public decimal? LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string SAMPCONTAINER_DUDF1 { get; set; }
        public string SAMPLING_CONTAINER_ID { get; set; }
        public string SAMPLING_RESULT { get; set; }
        public decimal? SAMPLING_SKU_QTY { get; set; }
        public decimal? SCONTAINER_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string UOM_ID { get; set; }
        public decimal? VALUABLE_SKU_QTY { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        /// <summary>
        /// A string flag, not a bool, so it holds whatever text is stored.
        /// </summary>
        public string IS_VALUABLE { get; set; }
        public string LOT { get; set; }
        public string PICK_ID { get; set; }
        /// <summary>
        /// The SAMPCONTAINER_DUDF fields are independent strings, and their declaration order does
        /// not matter to name-based mapping.
        /// </summary>
        public string SAMPCONTAINER_DUDF10 { get; set; }
        public string SAMPCONTAINER_DUDF8 { get; set; }
        public string SAMPCONTAINER_DUDF9 { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WAVE_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
