/*
 * Maps the v_vas_charge_detail_list view for EF Core queries only. Each row is a charge line with
 * its rate, quantity, unit price, tax settings and total amount.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_vas_charge_detail_list: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_vas_charge_detail_list")]
    public partial class v_vas_charge_detail_list
    {
        public string CHARGE_OBJECT_ID { get; set; }
        /// <summary>
        /// CHARGE_QTY is nullable while UNIT_PRICE and TOTAL_AMOUNT are not. A product such as
        /// CHARGE_QTY * UNIT_PRICE is null when the quantity is missing, but TOTAL_AMOUNT always
        /// holds the stored number.
        /// </summary>
        public decimal? CHARGE_QTY { get; set; }
        public string CHARGE_TYPE_SC { get; set; }
        /// <summary>
        /// IS_BYRATE and IS_TAX_INCLUDED are strings, so tests on them compare text.
        /// </summary>
        public string IS_BYRATE { get; set; }
        public string IS_TAX_INCLUDED { get; set; }
        public decimal LINE_ID { get; set; }
        public string RATE_ID { get; set; }
        public string TAX_CATEGORY { get; set; }
        public decimal TAX_RATE { get; set; }
        public decimal TOTAL_AMOUNT { get; set; }
        public decimal UNIT_PRICE { get; set; }
        public string VAS_CHARGE_ID { get; set; }
        public string VAS_CHARGE_UDF10 { get; set; }
        public string VAS_CHARGE_UDF11 { get; set; }
        public string VAS_CHARGE_UDF12 { get; set; }
        public string WH_ID { get; set; }
    }
}
