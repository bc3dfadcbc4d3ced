/*
 * Holds one area's quantity and ratio for a putaway strategy query; both are required decimals.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization.Telvovik
{
    public class PutawayStrategyCustomizedAreaQueryDTO
    {
        public string AREA_ID { get; set; }
        public decimal AREA_QTY { get; set; }
        public decimal AREA_RATIO { get; set; }
    }
}
