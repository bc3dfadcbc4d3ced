using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Undefined
{
    public class SkuTcQrDTO
    {
        public string ROLL { get; set; }
        public string QR_NUMBER { get; set; }
    }
}
