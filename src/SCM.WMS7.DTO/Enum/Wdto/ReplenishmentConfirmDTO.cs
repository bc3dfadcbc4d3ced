/*
 * Carries a replenishment id together with its replenishment quantity and target location.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Enum.Wdto
{
    public class ReplenishmentConfirmDTO
    {
        public string REPLENISHMENT_ID { get; set; }
        public decimal REP_QTY { get; set; }
        public string TO_LOC { get; set; }
    }
}
