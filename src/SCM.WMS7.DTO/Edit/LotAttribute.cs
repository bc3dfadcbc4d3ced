using System;
namespace SCM.WMS7.DTO.Edit
{
    public class LotAttribute
    {
        public string EXTERNAL_LOT { get; set; }
        public string LOT_ATTR05 { get; set; }
        public string LPN_ID { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
    }
}
