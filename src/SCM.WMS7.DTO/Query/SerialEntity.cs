/*
 * Describes one serial entry with carton, lot, QR and type strings; EXPIRE_DATE and PACK_QTY are
 * nullable, so unset values stay null.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class SerialEntity
    {
        public string CARTON_NO { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string SERIAL_NO { get; set; }
        public string SERIAL_QR_CODE { get; set; }
        public string SERIAL_TYPE { get; set; }
    }
}
