/*
 * Maps the location_converge_order_filter table: filter lines of a LOC_CONVERGE, keyed by
 * LOC_CONVERGE with LINE_ID, each naming a field, operator, value, logic and group. SEQ_NO is
 * outside the key, so two lines may share a sequence value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table location_converge_order_filter: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(LOC_CONVERGE), nameof(LINE_ID))]
    [Table("location_converge_order_filter")]
    public partial class location_converge_order_filter
    {
        public string FILTER_FIELD { get; set; }
        public string FILTER_VALUE { get; set; }
        public string GROUP { get; set; }
        public decimal LINE_ID { get; set; }
        public string LOC_CONVERGE { get; set; }
        public string LOGIC { get; set; }
        public string OPERATOR { get; set; }
        public decimal SEQ_NO { get; set; }
    }
}
