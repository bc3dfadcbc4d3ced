using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization
{
    public class WcsReplenishmentConfirmDTO
    {
        public string BoxNo { get; set; }
        public string Errorcode { get; set; }
        public string FromLocno { get; set; }
        public string Guid { get; set; }
        public string ID { get; set; }
        public string Optype { get; set; }
        public string Palno { get; set; }
        public string REPLENISHMENT_ID { get; set; }
        public string Senddat { get; set; }
        public string TaskTyp { get; set; }
        public string ToLocno { get; set; }
        public string Wavedtlid { get; set; }
        public string WhId { get; set; }
    }
}
