/*
 * Maps the label_printing_setting table. Its single int key ID follows EF Core's convention for
 * integer keys, so leaving it 0 on a new instance lets the database assign the value on insert.
 * WEIGHT1 and WEIGHT2 are nullable and may stay NULL.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table label_printing_setting: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ID))]
    [Table("label_printing_setting")]
    public partial class label_printing_setting
    {
        public string CUSTOMER { get; set; }
        public int ID { get; set; }
        public string IS_STRAIGHT { get; set; }
        public string OPERATOR1 { get; set; }
        public string OPERATOR2 { get; set; }
        public string PRINT_TEMPLATE_ID { get; set; }
        public string TRADE_TYPE { get; set; }
        public decimal? WEIGHT1 { get; set; }
        public decimal? WEIGHT2 { get; set; }
    }
}
