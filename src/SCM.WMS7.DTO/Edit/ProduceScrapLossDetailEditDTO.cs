using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ProduceScrapLossDetailEditDTO
    {
        public decimal LINE_ID { get; set; }
        public string PRODUCE_SCRAP_ID { get; set; }
    }
}
