using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ReplenishmentQueryDTO
    {
        public string MOVE_ID { get; set; }
        public string ToConvertValue { get; set; }
    }
}
