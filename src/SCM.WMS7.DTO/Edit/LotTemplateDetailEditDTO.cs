using System;
namespace SCM.WMS7.DTO.Edit
{
    public class LotTemplateDetailEditDTO
    {
        public string LOT_ATTR_FIELD { get; set; }
        public decimal? LOT_ATTR_SEQNO { get; set; }
        public string LOT_TEMPLATE_ID { get; set; }
    }
}
