/*
 * Holds one KPI rule with its settings and two child lists, one of deduction lines and one of
 * time-effectiveness lines, and each child repeats KPI_RULE_ID. Neither list is initialised, so
 * both are null until a caller assigns them.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class WhKPIRuleEditDTO
    {
        public string ASSESSMENT_WAY { get; set; }
        public string BUSINESS_TYPE { get; set; }
        public string CALCULATION_WAY { get; set; }
        public string DEDUCTION_WAY { get; set; }
        public List<WhKPIRuleDeductPointEditDTO> DEDUCT_POINT_LIST { get; set; }
        public string IS_ACTIVE { get; set; }
        public string KPI_RULE_ID { get; set; }
        public string KPI_RULE_NAME { get; set; }
        public string QUERY_CYCLE { get; set; }
        public string QUERY_TIME_FIELD { get; set; }
        public string SCORING_WAY { get; set; }
        public string TIMER_ID { get; set; }
        public List<WhKPIRuleTimeEffectivenessEditDTO> TIME_EFFECTIVENESS_LIST { get; set; }
        public string ASSESSMENT_DIMENSION { get; set; }
        /// <summary>
        /// The score, weight, benchmark value and query days are all nullable decimals, so any of
        /// them can be absent.
        /// </summary>
        public decimal? ASSESSMENT_SCORE { get; set; }
        public decimal? ASSESSMENT_WEIGHT { get; set; }
        public string INCLUDING_TODAY { get; set; }
        public string PASSING_BENCHMARK_OPTIONS { get; set; }
        public decimal? PASSING_BENCHMARK_VAL { get; set; }
        public decimal? QUERY_DAYS { get; set; }
    }
}
