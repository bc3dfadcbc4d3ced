/*
 * Carries an id, owner, SKU and a non-nullable quantity that defaults to zero.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class MessageCenterArgs
    {
        public string Id { get; set; }
        public string OwnerId { get; set; }
        public decimal Qty { get; set; }
        public string SkuId { get; set; }
    }
}
