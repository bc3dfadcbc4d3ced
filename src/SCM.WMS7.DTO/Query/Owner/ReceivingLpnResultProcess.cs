using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query.Owner
{
    public class ReceivingLpnResultProcess
    {
        public List<string> Data { get; set; }
    }
}
