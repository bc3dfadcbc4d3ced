/*
 * Holds four nullable quantities; DIFF_QTY is a stored value, not computed here from the others.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ReceiptDetailDiffQueryDTO
    {
        public decimal? DIFF_QTY { get; set; }
        public decimal? EXPECTED_QTY { get; set; }
        public decimal? RECEIVED_QTY { get; set; }
        public decimal? REJECTED_QTY { get; set; }
    }
}
