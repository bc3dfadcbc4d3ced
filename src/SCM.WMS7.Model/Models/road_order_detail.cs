/*
 * Maps each road_order_detail row to an EF Core entity keyed by ROAD_ORDER_ID plus LINE_ID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table road_order_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ROAD_ORDER_ID), nameof(LINE_ID))]
    [Table("road_order_detail")]
    public partial class road_order_detail
    {
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string IS_ACTIVE { get; set; }
        public decimal LINE_ID { get; set; }
        public string ROAD_ORDER_DETAIL_UDF1 { get; set; }
        public string ROAD_ORDER_ID { get; set; }
        /// <summary>
        /// SORT_ID is a required decimal kept separate from LINE_ID, so line number and sort
        /// position can differ. A new line writes 0 for it unless set.
        /// </summary>
        public decimal SORT_ID { get; set; }
    }
}
