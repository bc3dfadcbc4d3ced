/*
 * Carries a nullable creation date and day total, a production line id, and an int SEQUENCE_NUMBER
 * that reads 0 when unset.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class VManufactureRequiredPlanWithTotalPlanQtyQueryDTO
    {
        public DateTime? PLAN_CREATED_DATE { get; set; }
        public decimal? PLAN_DAY_TOTAL_QTY { get; set; }
        public string PRODUCTION_LINE_ID { get; set; }
        public int SEQUENCE_NUMBER { get; set; }
    }
}
