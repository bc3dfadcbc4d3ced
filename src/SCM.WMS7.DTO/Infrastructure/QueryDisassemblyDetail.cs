/*
 * Paged query input for the detail lines of one disassembly order.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Infrastructure
{
    public class QueryDisassemblyDetail
    {
        public string DisassemblyOrderId { get; set; }
        /// <summary>
        /// Typed object, so any shape the caller binds is accepted as is.
        /// </summary>
        public object Lot { get; set; }
        public PageInfo PageInfo { get; set; }
        public string SEcho { get; set; }
    }
}
