using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Workbench
{
    public class OrderSowingGridPortDTO
    {
        public string ContainerLpnNo { get; set; }
        public string GridPortId { get; set; }
        public string PortSowingInfos { get; set; }
    }
}
