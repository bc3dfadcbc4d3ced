using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Command.CCInventory
{
    public class QcEmergencyUseInfo
    {
        public string Info { get; set; }
        public string OrderIdInfos { get; set; }
    }
}
