using SCM.WMS7.DTO.Query;
namespace SCM.WMS7.DTO.Other
{
    public class InvKeyDTO
    {
        public string CASE_ID { get; set; }
        public string KEY_LOT { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public LotAttributeDTO LOT_ATTRS { get; set; }
        public string LPN_ID { get; set; }
    }
}
