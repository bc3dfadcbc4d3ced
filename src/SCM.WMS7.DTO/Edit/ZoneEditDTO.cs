using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ZoneEditDTO
    {
        public string AREA_ID { get; set; }
        public string VIRTUAL_LOC { get; set; }
        public string ZONE_ID { get; set; }
    }
}
