/*
 * Wraps a list of per-LPN shipping picks with a Count that is stored on its own, not derived from
 * the list length.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ShippingPickByLPNByCustomerDTO
    {
        public int Count { get; set; }
        public List<ShippingPickByLPNDTO> ShippingPicks { get; set; }
    }
}
