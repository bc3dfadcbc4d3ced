/*
 * Holds one inventory summary row as plain properties. Its quantities are nullable decimals that
 * stay null when unset, while LPN_ID_COUNT is an int that defaults to 0. They sit alongside owner,
 * SKU owner and SKU id strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CloudInf.PackageDock
{
    public class VInvLotLocLpnCaseSummaryDTO
    {
        public decimal? ALLOCATED_QTY { get; set; }
        public decimal? INV_CASE_QTY { get; set; }
        public decimal? INV_QTY { get; set; }
        public int LPN_ID_COUNT { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public decimal? STOCKUP_CASE_QTY { get; set; }
        public decimal? STOCKUP_QTY { get; set; }
        public decimal? SUM_CASE_QTY { get; set; }
    }
}
