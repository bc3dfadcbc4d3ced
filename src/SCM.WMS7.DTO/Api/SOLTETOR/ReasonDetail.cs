/*
 * Applies one reason text to a list of decimal line ids.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.SOLTETOR
{
    public class ReasonDetail
    {
        public List<decimal> LINE_IDS { get; set; }
        public string REASON { get; set; }
    }
}
