/*
 * Forms the root of the payload tree: a shipment number over an array of ShipmentAPI orders, each
 * holding ItemAPI lines, which in turn hold BinAPI lots.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
namespace SCM.WMS7.Model.Models.ThirdParty
{
    /// <summary>The TMS UpdateShipmentActualLoading payload: a shipment and its orders.</summary>
    public partial class DcsShipmentAPI
    {
        public DcsShipmentAPI()
        {
        }

        /// <summary>
        /// Stores the caller's array itself, not a copy, so later changes to that array show up in
        /// the payload.
        /// </summary>
        public DcsShipmentAPI(string shipmentNo, ShipmentAPI[] orderNoList)
        {
            ShipmentNo = shipmentNo;
            OrderNoList = orderNoList;
        }

        public string ShipmentNo { get; set; }
        public ShipmentAPI[] OrderNoList { get; set; }
    }
}
