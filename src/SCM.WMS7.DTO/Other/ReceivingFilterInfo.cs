/*
 * Wraps a single receiving quantity, which reads 0 when not set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class ReceivingFilterInfo
    {
        public decimal ReceivingQty { get; set; }
    }
}
