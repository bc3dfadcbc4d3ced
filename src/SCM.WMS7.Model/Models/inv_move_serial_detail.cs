/*
 * Maps rows of the inv_move_serial_detail table through EF Core, keyed by GUID alone. Each row
 * pairs one SERIAL_NO with a move line (MOVE_ID, LINE_ID) and with the plain and TO_ versions of
 * LOC, LPN_ID and CASE_ID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table inv_move_serial_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("inv_move_serial_detail")]
    public partial class inv_move_serial_detail
    {
        public string CASE_ID { get; set; }
        /// <summary>
        /// The caller sets this key; EF Core does not generate string keys by convention.
        /// </summary>
        public string GUID { get; set; }
        public decimal LINE_ID { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string LPN_ID { get; set; }
        public string MOVE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SERIAL_NO { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string TO_CASE_ID { get; set; }
        public string TO_LOC { get; set; }
        public string TO_LPN_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
