/*
 * Holds one inventory count task row for queries: the count id, task id and line, its area, zone,
 * location, SKU and LPN, and assignment data. Mode, type and status each come as a code or SC
 * value, and status also has a description.
 */
using System;
namespace SCM.WMS7.DTO.Edit
{
    public class InvCountQueryDTOEX
    {
        public decimal? AREA_GAIN_SEQ { get; set; }
        public string AREA_ID { get; set; }
        public string ASSIGN_BY { get; set; }
        public DateTime? ASSIGN_DATE { get; set; }
        public string ASSIGN_NAME { get; set; }
        public string DEVICE_INTERACTIVE_TASK_ID { get; set; }
        public string FROM_LOC { get; set; }
        public string FROM_SKU_ID { get; set; }
        public DateTime? INVCOUNT_DATE { get; set; }
        public string INVCOUNT_ID { get; set; }
        public string INVCOUNT_MODE_CODE { get; set; }
        public string INVCOUNT_MODE_SC { get; set; }
        public string INVCOUNT_RULE_ID { get; set; }
        public string INVCOUNT_STATUS_DESCR { get; set; }
        /// <summary>
        /// INVCOUNT_STATUS_SC is an int that reads 0 when unset, while INVCOUNT_TYPE_SC and
        /// INVCOUNT_MODE_SC are strings.
        /// </summary>
        public int INVCOUNT_STATUS_SC { get; set; }
        public string INVCOUNT_TASK_ID { get; set; }
        public string INVCOUNT_TYPE_CODE { get; set; }
        public string INVCOUNT_TYPE_SC { get; set; }
        /// <summary>
        /// IS_TRACK_LPN is a bool, unlike the flag strings used elsewhere in these DTOs, and reads
        /// false when unset.
        /// </summary>
        public bool IS_TRACK_LPN { get; set; }
        public decimal? LINE_ID { get; set; }
        public string LOT_ATTR04 { get; set; }
        public string LOT_ATTR05 { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_NAME { get; set; }
        public decimal? TASK_ASSIGN_PRIOR { get; set; }
        public string TASK_ASSIGN_RULE_ID { get; set; }
        public string TASK_GENERATION_DIMENSION { get; set; }
        public string ZONE_ID { get; set; }
    }
}
