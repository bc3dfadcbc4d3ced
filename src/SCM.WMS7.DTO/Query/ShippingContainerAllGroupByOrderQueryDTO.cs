/*
 * Pairs one ShippingContainerQueryDTO with a list of ShippingContainerOrderDTO items; Orders is
 * null until assigned.
 */
using SCM.WMS7.DTO.Api;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ShippingContainerAllGroupByOrderQueryDTO
    {
        public ShippingContainerQueryDTO Container { get; set; }
        public List<ShippingContainerOrderDTO> Orders { get; set; }
    }
}
