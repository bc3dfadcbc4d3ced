/*
 * Holds a single shipping order id.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.MyException
{
    public class ReviewOrderModel
    {
        public string Shipping_Order_Id { get; set; }
    }
}
