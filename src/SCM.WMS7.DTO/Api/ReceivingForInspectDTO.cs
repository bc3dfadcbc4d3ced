using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ReceivingForInspectDTO
    {
        public string EXTERNAL_LOT { get; set; }
        public int RECEIVING_TYPE { get; set; }
    }
}
