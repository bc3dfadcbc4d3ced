/*
 * Adds an editable order quantity to the shipping data query row.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization.SonySIH
{
    public class SonySIHEditOrderQtyDTO : SonySIHShippingDataQuery
    {
        public decimal? ORDER_QTY { get; set; }
    }
}
