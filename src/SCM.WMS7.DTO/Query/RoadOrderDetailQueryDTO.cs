using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class RoadOrderDetailQueryDTO
    {
        public decimal? LINE_ID { get; set; }
        public bool ROAD_ORDER_ID { get; set; }
        public string SORT_ID { get; set; }
    }
}
