/*
 * Maps carrier_interface rows for EF Core, keyed by CARRIER_INTERFACE_ID alone, with every
 * property bound by convention to the same-named column. IS_AUTO_PRINT and IS_SUPPORT_PRINT are
 * typed string rather than bool, so whatever values they hold are compared as text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table carrier_interface: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(CARRIER_INTERFACE_ID))]
    [Table("carrier_interface")]
    public partial class carrier_interface
    {
        public string CARRIER_INTERFACE_ID { get; set; }
        public string CARRIER_INTERFACE_NAME { get; set; }
        public string CARRIER_INTERFACE_PRINT_REQ { get; set; }
        public string CARRIER_INTERFACE_REQUEST { get; set; }
        public string CARRIER_INTERFACE_SETTING { get; set; }
        public string CARRIER_INTERFACE_URL { get; set; }
        public string CIS_UDF1 { get; set; }
        public string CIS_UDF10 { get; set; }
        public string CIS_UDF2 { get; set; }
        public string CREATED_BY { get; set; }
        /// <summary>
        /// Nullable, as is UPDATED_DATE, so a new row saved without setting it writes NULL rather
        /// than DateTime.MinValue.
        /// </summary>
        public DateTime? CREATED_DATE { get; set; }
        public string IS_AUTO_PRINT { get; set; }
        public string IS_SUPPORT_PRINT { get; set; }
        public string PLATFORM_INTERFACE_ID { get; set; }
        public string PRINT_REPORT_ID { get; set; }
        public string PRINT_REPORT_ID2 { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
