/*
 * Carries the pack, LPN, pick, serial and status details of a shipping reservation line with VAS.
 * All quantities and the packed date are nullable, so a missing value stays null instead of
 * reading as zero.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Excel
{
    public class ShippingReservationVASDTO
    {
        public decimal? INNERPACK_QTY { get; set; }
        public string LPN_ID { get; set; }
        public decimal? LPN_QTY { get; set; }
        public string OWNER_ID { get; set; }
        public DateTime? PACKED_DATE { get; set; }
        public string PACKED_IND { get; set; }
        public string PACK_ID { get; set; }
        public string PACK_UOM { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public string PICK_ID { get; set; }
        public string SERIAL_NO { get; set; }
        public string STATUS { get; set; }
        public string UOM_ID { get; set; }
    }
}
