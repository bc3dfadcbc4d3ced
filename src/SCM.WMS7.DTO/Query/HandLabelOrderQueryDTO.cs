using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class HandLabelOrderQueryDTO
    {
        public string HANDLABEL_ID { get; set; }
        public List<HandLabelOrderDetailQueryDTO> HandLabelOrderDetailList { get; set; }
    }
}
