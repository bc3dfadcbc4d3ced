/*
 * Holds stock for a SKU at a location: owner, zone, HODEL_QTY, reserved and wait-in quantities,
 * plus inventory and allocated quantities.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class VInvSkuLocQueryDTO
    {
        public decimal? HODEL_QTY { get; set; }
        public string LOC { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? QTY { get; set; }
        public decimal? RESERVE_QTY { get; set; }
        public string SKU_ID { get; set; }
        public decimal? WAIT_IN_ORDER_QTY { get; set; }
        public decimal? WAIT_IN_PRODUCTION_QTY { get; set; }
        public decimal? WAIT_IN_QTY { get; set; }
        public string ZONE_ID { get; set; }
        /// <summary>
        /// INV_QTY and ALLOCATED_QTY read 0 when unset; the other quantities are nullable and stay
        /// null.
        /// </summary>
        public decimal INV_QTY { get; set; }
        public decimal ALLOCATED_QTY { get; set; }
    }
}
