/*
 * Confirms a QC split for one lot at a location and pack: good, damaged and concession quantities,
 * each with its own unit id, plus a concession reason.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class SkuLotQcConfirmDTO
    {
        /// <summary>
        /// Each quantity is nullable and paired with its own UOM id, so the three may be in
        /// different units.
        /// </summary>
        public decimal? CONCESSION_QTY { get; set; }
        public string CONCESSION_QTY_UOM_ID { get; set; }
        public string CONCESSION_REASON { get; set; }
        public decimal? DAMAGE_QTY { get; set; }
        public string DAMAGE_QTY_UOM_ID { get; set; }
        public decimal? GOOD_QTY { get; set; }
        public string GOOD_QTY_UOM_ID { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string PACK_ID { get; set; }
    }
}
