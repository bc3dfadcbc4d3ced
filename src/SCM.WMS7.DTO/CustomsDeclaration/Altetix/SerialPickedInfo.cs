/*
 * Summarises serial picking: case and serial counts, an optional carton count, and per-serial rows
 * in SERIAL_PICKED_DETAIL.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.Altetix
{
    public class SerialPickedInfo
    {
        public decimal? CART_NUMBER_QTY { get; set; }
        public int CASE_QTY { get; set; }
        public List<SerialPickedDetailInfo> SERIAL_PICKED_DETAIL { get; set; }
        public int SERIAL_QTY { get; set; }
    }
}
