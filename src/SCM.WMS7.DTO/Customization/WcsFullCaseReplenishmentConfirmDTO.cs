/*
 * Carries a full-case replenishment confirmation: box, pallet, destination, send and error fields
 * plus warehouse and ID, all as raw strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization
{
    public class WcsFullCaseReplenishmentConfirmDTO
    {
        public string Boxcode { get; set; }
        public string Detaddre { get; set; }
        public string Errorcode { get; set; }
        public string ID { get; set; }
        public string Palno { get; set; }
        public string Senddat { get; set; }
        public string WhId { get; set; }
    }
}
