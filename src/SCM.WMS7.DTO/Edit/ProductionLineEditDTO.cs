/*
 * Carries one production line's locations, work days per week, and preproduction quantity and
 * time. All of its numbers are nullable, so unset values stay null.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ProductionLineEditDTO
    {
        public string COMPLETE_LOC { get; set; }
        public int? PERWEEK_WORK_DAYS { get; set; }
        public decimal? PREPRODUCTION_QTY { get; set; }
        public decimal? PREPRODUCTION_TIME { get; set; }
        public string PRODUCTION_LINE_ID { get; set; }
        public string PRODUCTION_LOC { get; set; }
    }
}
