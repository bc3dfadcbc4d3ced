/*
 * Carries the owner, SKU and wave ids for a replenishment return request.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Enum.WebWork
{
    public class ReplenishmentRenturnPara
    {
        public string OWN_ID { get; set; }
        public string SKU_ID { get; set; }
        public string WAVE_ID { get; set; }
    }
}
