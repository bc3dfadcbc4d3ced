/*
 * Pairs an order identifier with a list of carton numbers.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.AlreLia
{
    public class ShippingDTO
    {
        public List<string> CartonNos { get; set; }
        public string OrderId { get; set; }
    }
}
