using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ZoneQueryDTO
    {
        public string ZONE_ID { get; set; }
    }
}
