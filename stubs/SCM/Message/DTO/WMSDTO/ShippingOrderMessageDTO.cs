// Stand-in for another system of the suite (SCM.Message.DTO.WMSDTO), which can't be had: declared from its uses in src/.
using System.Collections.Generic;

namespace SCM.Message.DTO.WMSDTO
{
    public class ShippingOrderMessageDTO
    {
        public string OPERATION_TYPE { get; set; }
        public string OMS_ORDER_STATUS { get; set; }
        public string USER_ID { get; set; }
        public List<ShippingDetailMessageDTO> ShippingDetailList { get; set; }
        public List<ShippingDetailHistoryMessageDTO> ShippingDetailHistoryList { get; set; }
        public string ORDER_STATUS_SC { get; set; }
    }
}
