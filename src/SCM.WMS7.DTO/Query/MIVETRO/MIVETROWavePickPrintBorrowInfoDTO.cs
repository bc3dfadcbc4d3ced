/*
 * Pairs a customer with a nullable quantity for a printed borrow list.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query.MIVETRO
{
    public class MIVETROWavePickPrintBorrowInfoDTO
    {
        public string CUSTOMER_ID { get; set; }
        public decimal? QTY { get; set; }
    }
}
