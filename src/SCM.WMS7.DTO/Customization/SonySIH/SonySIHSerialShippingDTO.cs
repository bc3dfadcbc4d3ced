/*
 * Extends the shipping data query row with an owner, a starting serial and a list of serials.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization.SonySIH
{
    public class SonySIHSerialShippingDTO : SonySIHShippingDataQuery
    {
        public string FROM_SERIAL_NO { get; set; }
        public string OWNER_ID { get; set; }
        public List<string> SERIAL_NOS { get; set; }
    }
}
