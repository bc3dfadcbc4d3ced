/*
 * Maps customer_declaration_info as a keyless EF Core entity. Its rows can be queried but are
 * never tracked, so they cannot be inserted, updated or deleted through SaveChanges.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table customer_declaration_info: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("customer_declaration_info")]
    public partial class customer_declaration_info
    {
        public string EXTERNAL_ID { get; set; }
        public string PUT_ORDER { get; set; }
        public string REF_LINE_ID { get; set; }
        public string SHIPPING_ID { get; set; }
        public DateTime? SHIPPING_REQUEST_TIME { get; set; }
    }
}
