/*
 * Maps rows of tt_dorletix_loc_lot_package_number for Entity Framework Core, keyed by the string
 * ID column alone.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table tt_dorletix_loc_lot_package_number: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ID))]
    [Table("tt_dorletix_loc_lot_package_number")]
    public partial class tt_dorletix_loc_lot_package_number
    {
        public string ID { get; set; }
        /// <summary>
        /// Held as a string, so EF Core does no date conversion, and ordering or comparing it
        /// follows text rules.
        /// </summary>
        public string INVCOUNT_DATE { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
    }
}
