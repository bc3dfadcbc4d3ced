/*
 * Carries a shift's id and name with a nullable decimal ESTIMATED_PEOPLE_QTY.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ProductionShiftEditDTO
    {
        public decimal? ESTIMATED_PEOPLE_QTY { get; set; }
        public string PRODUCTION_SHIFT_ID { get; set; }
        public string PRODUCTION_SHIFT_NAME { get; set; }
    }
}
