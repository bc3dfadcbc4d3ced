using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class LotTemplateEditDTO
    {
        public string LOT_TEMPLATE_ID { get; set; }
        public List<LotTemplateAttributeEditDTO> LotTemplateAttributes { get; set; }
        public List<LotTemplateDetailEditDTO> LotTemplateDetailList { get; set; }
    }
}
