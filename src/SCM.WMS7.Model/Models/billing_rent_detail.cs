/*
 * Maps billing_rent_detail lines through EF Core, keyed by RENT_ID with LINE_ID; each line gives a
 * location or code with a quantity, unit price and amount.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table billing_rent_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(RENT_ID), nameof(LINE_ID))]
    [Table("billing_rent_detail")]
    public partial class billing_rent_detail
    {
        public string CHARGE_TYPE_SC { get; set; }
        public string CODE { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_BYRATE { get; set; }
        public decimal LINE_ID { get; set; }
        /// <summary>
        /// RENT_AMOUNT is stored beside RENT_QTY and UNIT_PRICE, and nothing here computes it from
        /// them.
        /// </summary>
        public decimal RENT_AMOUNT { get; set; }
        public string RENT_ID { get; set; }
        public string RENT_LOCATION { get; set; }
        public decimal RENT_QTY { get; set; }
        public decimal UNIT_PRICE { get; set; }
        public string WH_ID { get; set; }
    }
}
