/*
 * Carries one statistics record with a nullable production date, a procedure, a shift and an int
 * STATUS that reads 0 when unset.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ProductionStatisticalEditDTO
    {
        public DateTime? PRODUCTION_DATE { get; set; }
        public string PRODUCTION_PROCEDURE { get; set; }
        public string PRODUCTION_SHIFT_ID { get; set; }
        public string PRODUCTION_STATISTICAL_ID { get; set; }
        public int STATUS { get; set; }
    }
}
