using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class LotTemplateDetailQueryDTO
    {
        public Dictionary<string, string> DicDropDownData { get; set; }
        public string LOT_ATTR_FIELD { get; set; }
        public decimal? LOT_ATTR_SEQNO { get; set; }
        public string LOT_ATTR_TYPE { get; set; }
        public string LOT_ATTR_VALUE { get; set; }
    }
}
