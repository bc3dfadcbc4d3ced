// Stand-in for another system of the suite (SCM.Message.DTO.WMSDTO), which can't be had: declared from its uses in src/.
using System.Collections.Generic;

namespace SCM.Message.DTO.WMSDTO
{
    public class CancelReviewMessageDTO
    {
        public string SHIPPING_ORDER_ID { get; set; }
        public string SHIPPING_PACKING_ID { get; set; }
        public string whgid { get; set; }
        public string OWNER_ID { get; set; }
        public string WH_ID { get; set; }
        public List<string> CARTON_NOS { get; set; }
    }
}
