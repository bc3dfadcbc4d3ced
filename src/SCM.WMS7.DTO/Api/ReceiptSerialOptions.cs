/*
 * Holds CartonNumber and FromSerialNo as text, so no serial is parsed or range-checked here.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ReceiptSerialOptions
    {
        public string CartonNumber { get; set; }
        public string FromSerialNo { get; set; }
    }
}
