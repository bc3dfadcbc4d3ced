/*
 * Reports a check result per receipt line, with inbound ids, nullable line numbers, an IsOk string
 * and a message.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ResponseIsRadicalMaterialDTO
    {
        public string InboundId { get; set; }
        public int? InboundLineId { get; set; }
        public string IsOk { get; set; }
        public decimal? LineId { get; set; }
        public string Msg { get; set; }
        public string ReceiptId { get; set; }
    }
}
