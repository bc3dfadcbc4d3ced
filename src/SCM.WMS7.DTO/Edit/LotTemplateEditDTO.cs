/*
 * Groups a lot template header with its attribute rows and detail rows. Both lists start null
 * until assigned, so readers must check them before iterating.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class LotTemplateEditDTO
    {
        public string LOT_TEMPLATE_ID { get; set; }
        public List<LotTemplateAttributeEditDTO> LotTemplateAttributes { get; set; }
        public List<LotTemplateDetailEditDTO> LotTemplateDetailList { get; set; }
        public string IS_ACTIVE { get; set; }
        public string WH_ID { get; set; }
    }
}
