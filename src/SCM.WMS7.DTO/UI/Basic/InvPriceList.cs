/*
 * Pairs a DateTime with an inventory price sum that may be null.
 */
using System;
namespace SCM.WMS7.DTO.UI.Basic
{
    public class InvPriceList
    {
        public DateTime DATE { get; set; }
        public decimal? INV_PRICE_SUM { get; set; }
    }
}
