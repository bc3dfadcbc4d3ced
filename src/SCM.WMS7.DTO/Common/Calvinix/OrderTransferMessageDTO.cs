/*
 * Carries an order id and a WhGid, both plain strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Common.Calvinix
{
    public class OrderTransferMessageDTO
    {
        public string OrderId { get; set; }
        public string WhGid { get; set; }
    }
}
