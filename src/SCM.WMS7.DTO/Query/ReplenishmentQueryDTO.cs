using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ReplenishmentQueryDTO
    {
        public string MOVE_ID { get; set; }
        public string FROM_LOC { get; set; }
        public string SKU_ID { get; set; }
    }
}
