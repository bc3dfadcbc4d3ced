/*
 * Holds one grouped serial count: external lot, LOT_ATTR13, produce date, and a non-nullable QTY
 * that reads 0 when unset.
 */
using System;
namespace SCM.WMS7.DTO.Query
{
    public class InvSerialGrpQrQueryDTO
    {
        public string EXTERNAL_LOT { get; set; }
        public string LOT_ATTR13 { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public decimal QTY { get; set; }
    }
}
