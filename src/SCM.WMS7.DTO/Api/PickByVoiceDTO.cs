/*
 * Holds one line's text codes and statuses plus two nullable decimal quantities. Status and
 * HeadStatus are separate strings, and nothing here links them.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class PickByVoiceDTO
    {
        public string Code { get; set; }
        public string ID { get; set; }
        public string LocCode { get; set; }
        public decimal? PackQty { get; set; }
        public string ProCode { get; set; }
        public decimal? QtyReal { get; set; }
        public string Status { get; set; }
        public string HeadStatus { get; set; }
    }
}
