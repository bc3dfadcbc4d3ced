/*
 * Selects detail lines by an id, together with either a single line id or a list of line ids.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class SearchDetailParameter
    {
        public string Id { get; set; }
        public decimal LineId2 { get; set; }
        public List<decimal> LineIds { get; set; }
    }
}
