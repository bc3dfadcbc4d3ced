/*
 * Pairs a string DATE with a total received quantity that may be null.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.UI.Basic
{
    public class ReturnReceivedList
    {
        public string DATE { get; set; }
        public decimal? TOTAL_RECEIVED_QTY { get; set; }
    }
}
