/*
 * One charge line of a VAS charge, keyed by VAS_CHARGE_ID and LINE_ID, with rate, quantity, unit
 * price, tax and total amount.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class VasChargeDetailEditDTO
    {
        public decimal? CHARGE_QTY { get; set; }
        public string CHARGE_TYPE_SC { get; set; }
        public string IS_BYRATE { get; set; }
        public string IS_TAX_INCLUDED { get; set; }
        public decimal? LINE_ID { get; set; }
        public string RATE_ID { get; set; }
        public string RATE_NAME { get; set; }
        public string TAX_CATEGORY { get; set; }
        /// <summary>
        /// TAX_RATE and TOTAL_AMOUNT are required decimals, while CHARGE_QTY and UNIT_PRICE are
        /// nullable. Nothing in this type computes TOTAL_AMOUNT from the others.
        /// </summary>
        public decimal TAX_RATE { get; set; }
        public decimal TOTAL_AMOUNT { get; set; }
        public decimal? UNIT_PRICE { get; set; }
        public string VAS_CHARGE_ID { get; set; }
        public string VAS_CHARGE_UDF10 { get; set; }
        public string VAS_CHARGE_UDF11 { get; set; }
        public string VAS_CHARGE_UDF12 { get; set; }
    }
}
