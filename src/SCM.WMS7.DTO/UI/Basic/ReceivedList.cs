/*
 * Pairs a DateTime with a total received quantity that may be null.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.UI.Basic
{
    public class ReceivedList
    {
        public DateTime DATE { get; set; }
        public decimal? TOTAL_RECEIVED_QTY { get; set; }
    }
}
