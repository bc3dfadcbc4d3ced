/*
 * Pairs a source type string with a QR code string.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Undefined
{
    public class SerialDetachingDetailDTO
    {
        public string FROM_TYPE { get; set; }
        public string QR_CODE { get; set; }
    }
}
