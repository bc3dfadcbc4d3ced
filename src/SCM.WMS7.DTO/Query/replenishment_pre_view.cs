/*
 * Previews one replenishment move under a template, from a source location, LPN and case to a
 * target location. It gives available, inventory and case-pack quantities on both sides, plus task
 * quantities.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class replenishment_pre_view
    {
        public decimal? CASE_PACK_QTY { get; set; }
        public decimal? FROM_AVAILABLE_QTY { get; set; }
        public string FROM_CASE_ID { get; set; }
        public decimal FROM_INV_QTY { get; set; }
        public string FROM_LOC { get; set; }
        public string FROM_LPN_ID { get; set; }
        public string PACK_ID { get; set; }
        public string REPLENISHMENT_TEMPLATE_ID { get; set; }
        public decimal? REP_CASE_TASK_QTY { get; set; }
        public decimal? REP_TASK_QTY { get; set; }
        public decimal? TO_AVAILABLE_QTY { get; set; }
        /// <summary>
        /// TO_CASE_COUNT is an int and FROM_INV_QTY a plain decimal, so both read 0 when unset,
        /// while the other quantities are nullable and read null.
        /// </summary>
        public int TO_CASE_COUNT { get; set; }
        public decimal? TO_CASE_PACK_QTY { get; set; }
        public decimal? TO_INV_QTY { get; set; }
        public string TO_LOC { get; set; }
    }
}
