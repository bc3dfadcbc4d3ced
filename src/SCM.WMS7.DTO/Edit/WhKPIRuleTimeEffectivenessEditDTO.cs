/*
 * One time-effectiveness line of a KPI rule: start and end field names, a benchmark type with an
 * int? value, and constraint details that are null unless assigned.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class WhKPIRuleTimeEffectivenessEditDTO
    {
        public string BENCHMARK_TYPE { get; set; }
        public int? BENCHMARK_VALUE { get; set; }
        public string CALCULATION_END_FIELD { get; set; }
        public string CALCULATION_START_FIELD { get; set; }
        public string GUID { get; set; }
        public string KPI_RULE_ID { get; set; }
        public decimal? LINE_ID { get; set; }
        public List<ConstraintsDetailEditDTO> ORDER_CONSTRAINTS { get; set; }
        public string ORDER_CONSTRAINTS_ID { get; set; }
    }
}
