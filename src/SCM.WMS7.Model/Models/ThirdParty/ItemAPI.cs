/*
 * Sits between ShipmentAPI and BinAPI as one item line with a quantity, a unit, weights and its
 * array of lot lines.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
namespace SCM.WMS7.Model.Models.ThirdParty
{
    /// <summary>One item line of a TMS shipment payload with its lots.</summary>
    public partial class ItemAPI
    {
        public ItemAPI()
        {
        }

        /// <summary>
        /// Stores the given lot array by reference; this constructor does not check that Qty equals
        /// the sum of the lots' Qty values.
        /// </summary>
        public ItemAPI(decimal qty, string uom, decimal weight, decimal netWeight, BinAPI[] itemQtyLotList)
        {
            Qty = qty;
            Uom = uom;
            Weight = weight;
            NetWeight = netWeight;
            ItemQtyLotList = itemQtyLotList;
        }

        public decimal Qty { get; set; }
        public string Uom { get; set; }
        public decimal Weight { get; set; }
        public decimal NetWeight { get; set; }
        public BinAPI[] ItemQtyLotList { get; set; }
    }
}
