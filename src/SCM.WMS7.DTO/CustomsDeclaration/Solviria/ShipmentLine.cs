/*
 * Groups an orderMovementId with the list of Items that belong to it; the list is null until
 * assigned.
 */
using SCM.WMS7.Service.ThreeCarrierInterface;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.Solviria
{
    public class ShipmentLine
    {
        public List<Items> items { get; set; }
        public string orderMovementId { get; set; }
    }
}
