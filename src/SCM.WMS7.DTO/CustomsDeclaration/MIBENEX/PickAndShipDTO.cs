/*
 * One pick id with a quantity that is not nullable and defaults to zero.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.MIBENEX
{
    public class PickAndShipDTO
    {
        public string PickId { get; set; }
        public decimal PickQty { get; set; }
    }
}
