using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Dto
{
    public class RecInfoDTOAPI
    {
        public string billingRec { get; set; }
        public string billingRecDetail { get; set; }
        public string billingRecMac { get; set; }
    }
}
