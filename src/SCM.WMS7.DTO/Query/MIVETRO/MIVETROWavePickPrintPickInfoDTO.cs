/*
 * One SKU line of the wave pick print. It holds the unit and the picked, out and exceed
 * quantities, plus nested lists of expected picks and borrows, both null until assigned.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query.MIVETRO
{
    public class MIVETROWavePickPrintPickInfoDTO
    {
        public List<MIVETROWavePickPrintBorrowInfoDTO> BORROW_LIST { get; set; }
        public List<MIVETROWavePickPrintExpectPickInfoDTO> EXPECT_PICK_LIST { get; set; }
        public decimal? SKU_EXCEED_QTY { get; set; }
        public string SKU_ID { get; set; }
        public decimal? SKU_OUT_QTY { get; set; }
        public decimal? SKU_PICKED_QTY { get; set; }
        public string UOM_ID { get; set; }
    }
}
