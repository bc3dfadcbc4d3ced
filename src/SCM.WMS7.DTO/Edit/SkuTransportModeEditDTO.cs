using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SkuTransportModeEditDTO
    {
        public decimal? EFFECTIVE_DATE { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string OWNER_ID { get; set; }
        public string TRANSPORT_MODE_ID { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}
