/*
 * Describes one line of an early warning rule as strings: process field, mode and value, a compare
 * field, a summary dimension, and a threshold given by field, operation and begin and end values.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class EarlyWarningRuleDetailEditDTO
    {
        /// <summary>
        /// CONSTRAINTS is null until assigned, and nothing here keeps it in step with
        /// CONSTRAINT_ID.
        /// </summary>
        public List<ConstraintsDetailEditDTO> CONSTRAINTS { get; set; }
        public string CONSTRAINT_ID { get; set; }
        public string EARLY_WARNING_RULE_ID { get; set; }
        public string GUID { get; set; }
        public string IS_ACTIVE { get; set; }
        public decimal? LINE_ID { get; set; }
        public string COMPARE_FIELD { get; set; }
        public string PROCESS_FIELD { get; set; }
        public string PROCESS_FIELD_VALUE { get; set; }
        public string PROCESS_MODE { get; set; }
        public string SUMMARY_DIMENSION { get; set; }
        public string THRESHOLD_BEGIN_VALUE { get; set; }
        public string THRESHOLD_END_VALUE { get; set; }
        public string THRESHOLD_FIELD { get; set; }
        public string THRESHOLD_OPERATION { get; set; }
    }
}
