/*
 * Request that carries an orderId and a udf11 value, both strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.LORROVEX
{
    public class UpdateOrderInfoCustomRequest
    {
        public string orderId { get; set; }
        public string udf11 { get; set; }
    }
}
