/*
 * Maps one row of equipment_cargo for Entity Framework Core, keyed on GUID. Each row pairs a cargo
 * code and line with an equipment code and id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table equipment_cargo: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("equipment_cargo")]
    public partial class equipment_cargo
    {
        public string CARGO_CODE { get; set; }
        /// <summary>
        /// Non-nullable, so it is 0 when unset, while EXECUTE_SEQ_NO may be null.
        /// </summary>
        public decimal CARGO_LINE_ID { get; set; }
        public string EQUIPMENT_CODE { get; set; }
        public string EQUIPMENT_ID { get; set; }
        public decimal? EXECUTE_SEQ_NO { get; set; }
        /// <summary>
        /// The sole key. The cargo and equipment columns may repeat across rows.
        /// </summary>
        public string GUID { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}
