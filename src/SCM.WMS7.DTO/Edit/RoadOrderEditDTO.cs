/*
 * The header of a road order: its id, an active flag and one UDF string.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class RoadOrderEditDTO
    {
        public string ROAD_ORDER_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string ROAD_UDF1 { get; set; }
    }
}
