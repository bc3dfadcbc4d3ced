/*
 * Holds a shipment id and its list of ShipmentLine entries; the list is null unless assigned.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.Solviria
{
    public class Shipment
    {
        public string shipmentGid { get; set; }
        public List<ShipmentLine> shipmentLine { get; set; }
    }
}
