using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SerialRatioEditDto
    {
        public decimal? COLLECT_RATIO { get; set; }
        public decimal LINE_ID { get; set; }
        public string SERIAL_RULE_ID { get; set; }
    }
}
