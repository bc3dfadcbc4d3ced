/*
 * Pairs a string DATE, formatted by whoever fills it, with a nullable price sum.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.UI.Basic
{
    public class ReturnInvPriceList
    {
        public string DATE { get; set; }
        public decimal? INV_PRICE_SUM { get; set; }
    }
}
