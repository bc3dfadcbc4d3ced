/*
 * Gives nullable QC quantity figures for a SKU lot, such as damaged, good and waiting quantities;
 * any unset figure stays null.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class SkuLotQcDetalQueryDTO
    {
        public decimal? DAMAGE_QTY { get; set; }
        public decimal? GOOD_QTY { get; set; }
        public decimal? QCD_QTY { get; set; }
        public decimal? QC_QTY { get; set; }
        public decimal? WAIT_QC_QTY { get; set; }
    }
}
