/*
 * Extends LisenceRuleData with lists of areas, zones, locations, order types and customer types,
 * plus task counts.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class LisenceAreaZoneLocData : LisenceRuleData
    {
        public List<string> AREA_IDS { get; set; }
        public List<string> CUSTOMER_TYPES { get; set; }
        public decimal? DEFAULT_TASK_COUNT { get; set; }
        public List<string> LOC_IDS { get; set; }
        /// <summary>
        /// Nothing here checks that DEFAULT_TASK_COUNT stays at or under MAX_TASK_COUNT, and both
        /// may be null.
        /// </summary>
        public decimal? MAX_TASK_COUNT { get; set; }
        public List<string> ORDER_TYPES { get; set; }
        public List<string> ZONE_IDS { get; set; }
    }
}
