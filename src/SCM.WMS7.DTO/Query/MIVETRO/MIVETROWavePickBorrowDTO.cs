/*
 * Describes one borrow of a SKU quantity within a wave, from CUSTOMER_ID to TO_CUSTOMER_ID, with
 * lot attributes 01 and 02.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query.MIVETRO
{
    public class MIVETROWavePickBorrowDTO
    {
        public decimal BORROW_QTY { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string LOT_ATTR01 { get; set; }
        public string LOT_ATTR02 { get; set; }
        public string SKU_ID { get; set; }
        public string TO_CUSTOMER_ID { get; set; }
        public string WAVE_ID { get; set; }
    }
}
