/*
 * Links a grid port ID to a container LPN number, both held as strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class SowingGridPortDTO
    {
        public string ContainerLpnNo { get; set; }
        public string GridPortId { get; set; }
    }
}
