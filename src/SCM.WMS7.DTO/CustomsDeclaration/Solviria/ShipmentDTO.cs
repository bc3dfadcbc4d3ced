/*
 * Wraps a single Shipment in an outer object whose only property is shipment.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.Solviria
{
    public class ShipmentDTO
    {
        public Shipment shipment { get; set; }
    }
}
