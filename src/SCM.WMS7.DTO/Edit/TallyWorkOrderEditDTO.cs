using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class TallyWorkOrderEditDTO
    {
        public string WORK_ORDER_ID { get; set; }
    }
}
