/*
 * Sits between DcsShipmentAPI and ItemAPI as one order number with its array of item lines.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
namespace SCM.WMS7.Model.Models.ThirdParty
{
    /// <summary>One order of a TMS shipment payload with its item quantities.</summary>
    public partial class ShipmentAPI
    {
        /// <summary>
        /// Leaves OrderNo and the item array null until they are set by property.
        /// </summary>
        public ShipmentAPI()
        {
        }

        public ShipmentAPI(string orderNo, ItemAPI[] itemQtyDetailList)
        {
            OrderNo = orderNo;
            ItemQtyDetailList = itemQtyDetailList;
        }

        public string OrderNo { get; set; }
        public ItemAPI[] ItemQtyDetailList { get; set; }
    }
}
