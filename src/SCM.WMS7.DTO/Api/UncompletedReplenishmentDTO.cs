/*
 * Describes one replenishment that is not yet complete: its target location, SKU and pack, the
 * used and unused quantities, and the inventory rows it draws on in INV_LIST.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class UncompletedReplenishmentDTO
    {
        public List<UncompletedReplenishmentInvDTO> INV_LIST { get; set; }
        public string PACK_ID { get; set; }
        public string REPLENISHMENT_ID { get; set; }
        public string SKU_ID { get; set; }
        public string TO_LOC { get; set; }
        /// <summary>
        /// Both quantities are nullable, so null means "not supplied" and is distinct from 0.
        /// </summary>
        public decimal? UNUSED_QTY { get; set; }
        public decimal? USED_QTY { get; set; }
    }
}
