/*
 * Records one employee assigned to a shipping order, keyed by a string ID. Nothing stops the same
 * user from appearing on several orders, or more than once on one order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table shipping_order_employee: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ID))]
    [Table("shipping_order_employee")]
    public partial class shipping_order_employee
    {
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string DEPARTMENT { get; set; }
        public string ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string USER_ID { get; set; }
        public string USER_NAME { get; set; }
    }
}
