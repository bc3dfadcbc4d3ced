/*
 * Holds an optional appointed shipping date and a skip flag that is false unless set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class ShippingCondition
    {
        public DateTime? AppointShippingDate { get; set; }
        public bool IsSkipShippingRule { get; set; }
    }
}
