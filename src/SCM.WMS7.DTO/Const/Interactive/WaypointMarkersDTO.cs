/*
 * Carries a FROM_POINT and a WH_ID, both plain strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Const.Interactive
{
    public class WaypointMarkersDTO
    {
        public string FROM_POINT { get; set; }
        public string WH_ID { get; set; }
    }
}
