/*
 * One lot template attribute: its field, its type and a list of LotAttributeDetail code and name
 * pairs.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Interface
{
    public class LotTemplateDetailConvertDTO
    {
        public string LOT_ATTR_FIELD { get; set; }
        public string LOT_ATTR_TYPE { get; set; }
        public List<LotAttributeDetail> lotAttrs { get; set; }
    }
}
