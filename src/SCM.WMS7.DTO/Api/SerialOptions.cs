/*
 * Collects the switches for serial number handling during shipping; every flag defaults to false,
 * and JudgeSerialUniqueMode is a free string that stays null when unset.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class SerialOptions
    {
        public bool IsAllowWithoutScan { get; set; }
        public bool IsBomShipped { get; set; }
        public bool IsCheckShippingHistory { get; set; }
        public bool IsDirectyShipped { get; set; }
        public bool IsRedirectedPickShipped { get; set; }
        public bool IsSupportNoSerial { get; set; }
        public string JudgeSerialUniqueMode { get; set; }
    }
}
