/*
 * Ties an owner and a SKU to an IsSerial flag that is held as a string, not a bool.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class SkuSerialProperty
    {
        public string IsSerial { get; set; }
        public string OwnerId { get; set; }
        public string SkuId { get; set; }
    }
}
