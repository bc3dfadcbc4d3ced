/*
 * One manufacture plan line tying a plan id to a requirement id, a production line and processes.
 * It also has a nullable begin date and a nullable daily quantity.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ManufacturePlanDTO
    {
        public DateTime? MANUFACTURE_PLAN_BEGIN_DATE { get; set; }
        public string MANUFACTURE_PLAN_ID { get; set; }
        public string MANUFACTURE_PROCESSES { get; set; }
        public string MANUFACTURE_REQUIRED_ID { get; set; }
        public decimal? PLAN_DAY_QTY { get; set; }
        public string PRODUCTION_LINE_ID { get; set; }
    }
}
