/*
 * Bundles a target LPN ID, a list of TtLfInvSerialQueryDTO serial rows and one TtfInvSerial
 * record; both references are null until assigned.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Receiving
{
    public class SerialReturnReceivingDto
    {
        public string tolpnid { get; set; }
        public List<SCM.Configration.DTO.Query.TtLfInvSerialQueryDTO> ttLfInvSerialList { get; set; }
        public TtfInvSerial ttfInvSerial { get; set; }
    }
}
