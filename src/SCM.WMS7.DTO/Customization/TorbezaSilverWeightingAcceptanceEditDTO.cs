/*
 * Edits one weighing acceptance record for a receipt and an LPN: a difference value, three lot
 * attributes, and grid, layer and location for both the FUTURES and the NO_FUTURES cases.
 * LOT_ATTR03 is a decimal, while the other lot attributes are strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization
{
    public class TorbezaSilverWeightingAcceptanceEditDTO
    {
        public decimal? DIFF_VALUE { get; set; }
        public decimal? FUTURES_GRID { get; set; }
        public decimal? FUTURES_LAYER { get; set; }
        public string FUTURES_LOC { get; set; }
        public decimal? LOT_ATTR03 { get; set; }
        public string LOT_ATTR04 { get; set; }
        public string LOT_ATTR08 { get; set; }
        public string LPN { get; set; }
        public decimal? NO_FUTURES_GRID { get; set; }
        public decimal? NO_FUTURES_LAYER { get; set; }
        public string NO_FUTURES_LOC { get; set; }
        public string RECEIPT_ID { get; set; }
    }
}
