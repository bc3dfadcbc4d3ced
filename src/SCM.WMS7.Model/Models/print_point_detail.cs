/*
 * Maps print_point_detail rows keyed by PRINT_POINT_ID, naming a printer, a print function and
 * type, a carrier and an active flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table print_point_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(PRINT_POINT_ID))]
    [Table("print_point_detail")]
    public partial class print_point_detail
    {
        public string CARRIER_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string PRINTER_NAME { get; set; }
        public string PRINT_FUNCTION { get; set; }
        /// <summary>
        /// A single-column key, so each print point id has at most one printer row.
        /// </summary>
        public string PRINT_POINT_ID { get; set; }
        public string PRINT_TYPE_SC { get; set; }
    }
}
