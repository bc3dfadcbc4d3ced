using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Remote.Base
{
    public class ReceiptUdfDTO
    {
        public string ExId { get; set; }
        public string InId { get; set; }
    }
}
