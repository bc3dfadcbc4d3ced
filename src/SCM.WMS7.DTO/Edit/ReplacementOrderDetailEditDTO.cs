/*
 * Carries one line of a replacement order: REPLACEMENT_ORDER_ID with a LINE_ID, plus the order
 * identifiers and type strings for that line.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ReplacementOrderDetailEditDTO
    {
        public string EXTERNAL_ORDER_ID { get; set; }
        /// <summary>
        /// A plain decimal, so a line number never set reads as 0, not null.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string ORDER_FLAG { get; set; }
        public string ORDER_TYPE { get; set; }
        public string REPLACEMENT_ORDER_ID { get; set; }
        public string REPLACEMENT_TYPE { get; set; }
        public string RORDER_ID { get; set; }
    }
}
