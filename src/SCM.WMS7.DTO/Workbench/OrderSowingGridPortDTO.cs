/*
 * Links one grid port and a container LPN to the list of order pick quantities sown there.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Workbench
{
    public class OrderSowingGridPortDTO
    {
        public string ContainerLpnNo { get; set; }
        public string GridPortId { get; set; }
        public List<global::SCM.WMS7.DTO.Api.OrderPickQtyDTO> PortSowingInfos { get; set; }
    }
}
