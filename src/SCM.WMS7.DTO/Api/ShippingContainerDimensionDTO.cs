/*
 * Carries only a shipping container id, which stays null until set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ShippingContainerDimensionDTO
    {
        public string ShippingContainerId { get; set; }
    }
}
