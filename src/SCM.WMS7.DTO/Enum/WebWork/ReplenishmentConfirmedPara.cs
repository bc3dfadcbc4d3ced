/*
 * Carries a confirmed SKU rule and a wave number for replenishment confirmation.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Enum.WebWork
{
    public class ReplenishmentConfirmedPara
    {
        public string ConfirmedSkuRule { get; set; }
        public string WaveNbr { get; set; }
    }
}
