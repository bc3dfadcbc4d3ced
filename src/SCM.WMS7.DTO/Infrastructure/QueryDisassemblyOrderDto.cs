/*
 * Paged search criteria for disassembly orders: filters on customer, devanning order, order id,
 * status and warehouse over a StartDate to EndDate range.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Infrastructure
{
    public class QueryDisassemblyOrderDto
    {
        public string CustomerId { get; set; }
        public string DevanningOrderId { get; set; }
        public string DisassemblyOrderId { get; set; }
        public string DisassemblyStatus { get; set; }
        /// <summary>
        /// Non-nullable, so an unset date reads as DateTime.MinValue rather than null.
        /// </summary>
        public DateTime EndDate { get; set; }
        public PageInfo PageInfo { get; set; }
        public string SEcho { get; set; }
        public DateTime StartDate { get; set; }
        public string WhId { get; set; }
    }
}
