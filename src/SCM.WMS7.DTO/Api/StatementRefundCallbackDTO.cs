/*
 * Carries a transaction number and an order status, both held as strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class StatementRefundCallbackDTO
    {
        public string OrderStatus { get; set; }
        public string TransNo { get; set; }
    }
}
