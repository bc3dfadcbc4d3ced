/*
 * Pick result that lists pick ids, with two flags: one for location-complete picking and one for
 * order-complete picking.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.MIBENEX
{
    public class PickResponseDTO
    {
        public bool IsLocPickComplete { get; set; }
        public bool IsOrderPickComplete { get; set; }
        public List<string> PickIds { get; set; }
    }
}
