/*
 * Holds only the ExId and OutId identifiers of a shipping order, both strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Remote.Base
{
    public class ShippingOrderUdfDTO
    {
        public string ExId { get; set; }
        public string OutId { get; set; }
    }
}
