using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class HandLabelOrderQueryDTO
    {
        public string HANDLABEL_ID { get; set; }
        public List<HandLabelOrderDetailQueryDTO> HandLabelOrderDetailList { get; set; }
        public string HANDLABEL_STATUS_CODE { get; set; }
        public string HANDLABEL_STATUS_DESC { get; set; }
    }
}
