/*
 * Paged query input for disassembly putaway detail lines, filtered by owner and warehouse, with
 * PageInfo paging and an SEcho value.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Infrastructure
{
    public class QueryDisassemblyPutawayDetailList
    {
        public string OwnerId { get; set; }
        public PageInfo PageInfo { get; set; }
        public string SEcho { get; set; }
        public string WhId { get; set; }
    }
}
