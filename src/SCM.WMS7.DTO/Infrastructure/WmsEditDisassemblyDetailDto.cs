/*
 * Identifies one disassembly detail line by its order id and line number.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Infrastructure
{
    public class WmsEditDisassemblyDetailDto
    {
        public string DISASSEMBLY_ID { get; set; }
        public decimal LINE_ID { get; set; }
    }
}
