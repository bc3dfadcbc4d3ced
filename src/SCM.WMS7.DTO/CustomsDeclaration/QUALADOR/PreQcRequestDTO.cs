/*
 * One receipt id with a list of nullable decimal line ids.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.QUALADOR
{
    public class PreQcRequestDTO
    {
        public List<decimal?> LineId { get; set; }
        public string ReceiptId { get; set; }
    }
}
