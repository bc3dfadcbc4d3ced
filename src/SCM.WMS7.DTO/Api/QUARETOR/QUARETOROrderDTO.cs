/*
 * Wraps one SHIPPING_ORDER_ID string, which is null until assigned.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.QUARETOR
{
    public class QUARETOROrderDTO
    {
        public string SHIPPING_ORDER_ID { get; set; }
    }
}
