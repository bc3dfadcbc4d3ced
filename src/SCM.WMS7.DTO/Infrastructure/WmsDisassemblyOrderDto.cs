/*
 * Holds only a disassembly order id, in DISASSEMBLY_ID.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Infrastructure
{
    public class WmsDisassemblyOrderDto
    {
        public string DISASSEMBLY_ID { get; set; }
    }
}
