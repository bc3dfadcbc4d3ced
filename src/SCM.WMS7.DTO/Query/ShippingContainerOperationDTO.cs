/*
 * Bundles a list of ShippingContainerDetailEditDTO lines with the owner and container id; Details
 * is null until assigned.
 */
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ShippingContainerOperationDTO
    {
        public List<SCM.WMS7.DTO.Edit.ShippingContainerDetailEditDTO> Details { get; set; }
        public string OWNER_ID { get; set; }
        public string SHIPPING_CONTAINER_ID { get; set; }
    }
}
