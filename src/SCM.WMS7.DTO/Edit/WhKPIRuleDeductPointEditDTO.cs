/*
 * One deduction line of a KPI rule: a nullable deduction value, its line id, and its constraint
 * details with their id. ORDER_CONSTRAINTS is null unless it is assigned.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class WhKPIRuleDeductPointEditDTO
    {
        public decimal? DEDUCTION_VALUE { get; set; }
        public string GUID { get; set; }
        public string KPI_RULE_ID { get; set; }
        public decimal? LINE_ID { get; set; }
        public List<ConstraintsDetailEditDTO> ORDER_CONSTRAINTS { get; set; }
        public string ORDER_CONSTRAINTS_ID { get; set; }
    }
}
