/*
 * Groups the two nested row types used as skip targets. The outer class has no members of its own,
 * so callers create only SkipSkuInfo or SkipNextLocInfo.
 */
using System;

namespace SCM.WMS7.DTO.Api.Output.MyWork.PackUpTong
{
    /// <summary>
    /// What the pick screen jumps to when a location or SKU is skipped: the next SKU line and
    /// the next location of the pick task (columns of v_wave_pick_task_detail_list).
    /// </summary>
    public class SkipResult
    {
        /// <summary>
        /// SKU-level target holding lot, customer and company text, PICK_UDF slots, location and
        /// LPN descriptors, and a RowId string.
        /// </summary>
        public class SkipSkuInfo
        {
            public string SKU_ID { get; set; }
            public string SKU_NAME { get; set; }
            public string SKU_PROPERTY { get; set; }
            public string PK_LOGICAL_LOC { get; set; }
            public string LOC_SPEC { get; set; }
            public string LPN_PROPERTY { get; set; }
            public string PICK_UDF1 { get; set; }
            public string PICK_UDF2 { get; set; }
            public string PICK_UDF3 { get; set; }
            public string PICK_UDF6 { get; set; }
            public string PICK_UDF7 { get; set; }
            /// <summary>
            /// Both quantities are nullable, so a remaining amount computed as ALLOCATED_QTY -
            /// PICKED_QTY is null whenever either one is missing.
            /// </summary>
            public decimal? ALLOCATED_QTY { get; set; }
            public decimal? PICKED_QTY { get; set; }
            public DateTime? PRODUCE_DATE { get; set; }
            public DateTime? EXPIRE_DATE { get; set; }
            public string RowId { get; set; }
            public string COMPANY_ID { get; set; }
            public string COMPANY_NAME { get; set; }
            public string CUSTOMER_ID { get; set; }
            public string CUSTOMER_NAME { get; set; }
            public string LOT_NUM { get; set; }
            public string CUSTOMS_NUMBER { get; set; }
        }

        /// <summary>
        /// Location-level target holding the pick location, its type, its logical location and a
        /// nullable integer pick status. This differs from the string PICK_STATUS in CustomGroup.
        /// </summary>
        public class SkipNextLocInfo
        {
            public string PICK_LOC { get; set; }
            public string PICK_LOC_TYPE { get; set; }
            public string PK_LOGICAL_LOC { get; set; }
            public int? PICK_STATUS { get; set; }
        }
    }
}
