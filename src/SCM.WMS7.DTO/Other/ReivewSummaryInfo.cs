/*
 * Sums review progress; UnReviewQty is nullable, unlike reviewed and total quantities.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class ReivewSummaryInfo
    {
        public decimal ReviewedQty { get; set; }
        public decimal TotalReviewQty { get; set; }
        public decimal? UnReviewQty { get; set; }
    }
}
