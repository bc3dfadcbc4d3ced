using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class OwnerOPSettingQueryDTO
    {
        public string ORDER_TYPE_DESCR { get; set; }
        public string ORDER_TYPE_SC { get; set; }
    }
}
