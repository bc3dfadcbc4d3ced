/*
 * Groups an outgoing id and an owner with a list of empty detail shapes, which is null until
 * assigned.
 */
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class OgReportEditDTO
    {
        public List<OgReportDetailEditDTO> Details { get; set; }
        public string OUTGOING_ID { get; set; }
        public string OWNER_ID { get; set; }
    }
}
