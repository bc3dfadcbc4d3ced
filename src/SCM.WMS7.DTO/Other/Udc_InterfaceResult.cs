/*
 * Holds an interface response code and message with an entry id and clearance time, all strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class Udc_InterfaceResult
    {
        public string clearanceTime { get; set; }
        public string entryID { get; set; }
        public string rspCode { get; set; }
        public string rspMsg { get; set; }
    }
}
