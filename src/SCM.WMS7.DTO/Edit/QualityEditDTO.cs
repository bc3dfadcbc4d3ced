/*
 * Carries a quality header record for one QUALITY_ID, with a SKU, machine, production team,
 * factory and four dates. It has no logic.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class QualityEditDTO
    {
        /// <summary>
        /// Every date here is nullable, and nothing enforces any order between START_DATE and
        /// END_DATE.
        /// </summary>
        public DateTime? END_DATE { get; set; }
        public string FACTORY { get; set; }
        public string MACHINE_NUMBER { get; set; }
        public DateTime? NOTICE_DATE { get; set; }
        public string ORDER_STATUS_SC { get; set; }
        public string ORDER_TYPE { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string PRODUCTION_TEAM { get; set; }
        public string QUALITY_ID { get; set; }
        public string QUALITY_STATUS_SC { get; set; }
        public string Q_UDF1 { get; set; }
        public string Q_UDF3 { get; set; }
        public string SKU_ID { get; set; }
        public DateTime? START_DATE { get; set; }
    }
}
