/*
 * Pairs an external identifier with the detail lines for one-click shipping.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization.Telvimex
{
    public class OneClickShippingDTO
    {
        public string ExternalId { get; set; }
        public List<OneClickShippingDetailDTO> OneClickShippingDetails { get; set; }
    }
}
