/*
 * Sits in ItemAPI.ItemQtyLotList, which sits under ShipmentAPI and then DcsShipmentAPI, forming
 * one payload tree.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
namespace SCM.WMS7.Model.Models.ThirdParty
{
    /// <summary>One lot (item code) of a TMS shipment item line.</summary>
    public partial class BinAPI
    {
        /// <summary>
        /// Leaves ItemCode null and the three decimals at 0 until they are set by property.
        /// </summary>
        public BinAPI()
        {
        }

        /// <summary>
        /// Takes weight before netWeight; both are decimals, so swapped arguments compile without
        /// error.
        /// </summary>
        public BinAPI(string itemCode, decimal qty, decimal weight, decimal netWeight)
        {
            ItemCode = itemCode;
            Qty = qty;
            Weight = weight;
            NetWeight = netWeight;
        }

        public string ItemCode { get; set; }
        public decimal Qty { get; set; }
        public decimal Weight { get; set; }
        public decimal NetWeight { get; set; }
    }
}
