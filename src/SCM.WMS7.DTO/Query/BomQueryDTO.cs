using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class BomQueryDTO
    {
        public string OWNER_ID { get; set; }
        public List<PackDetailQueryDTO> PACK_DETAIL_LIST { get; set; }
        public string SKU_ID { get; set; }
        public string BOM_ID { get; set; }
    }
}
