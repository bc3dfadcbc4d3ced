using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class HandoverOrderQueryDTO
    {
        public List<HandoverOrderDetailQueryDTO> HandoverOrderDetailList { get; set; }
    }
}
