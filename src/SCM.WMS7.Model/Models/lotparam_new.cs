/*
 * Maps the lotparam_new table for EF Core as a keyless entity. Its rows can be queried, but EF
 * Core never tracks them, so editing a loaded object and calling SaveChanges writes nothing, and
 * Add, Update or Remove on it is rejected because there is no key to track by. Each property still
 * reads the column of the same name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table lotparam_new: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("lotparam_new")]
    public partial class lotparam_new
    {
        /// <summary>
        /// FROM_LOC_ID, FROM_LOT and FROM_LPN_ID are plain strings. With no key, EF Core has no way
        /// to identify a single row by them, so they only filter or project in queries.
        /// </summary>
        public string FROM_LOC_ID { get; set; }
        public string FROM_LOT { get; set; }
        public string FROM_LPN_ID { get; set; }
        /// <summary>
        /// LOT_ATTR01 to LOT_ATTR30 follow the same types as on lot_attribute: strings up to 25,
        /// nullable dates at 26 and 27, and nullable decimals from 28 to 30.
        /// </summary>
        public string LOT_ATTR01 { get; set; }
        public string LOT_ATTR02 { get; set; }
        public string LOT_ATTR03 { get; set; }
        public string LOT_ATTR04 { get; set; }
        public string LOT_ATTR05 { get; set; }
        public string LOT_ATTR06 { get; set; }
        public string LOT_ATTR07 { get; set; }
        public string LOT_ATTR08 { get; set; }
        public string LOT_ATTR09 { get; set; }
        public string LOT_ATTR10 { get; set; }
        public string LOT_ATTR11 { get; set; }
        public string LOT_ATTR12 { get; set; }
        public string LOT_ATTR13 { get; set; }
        public string LOT_ATTR14 { get; set; }
        public string LOT_ATTR15 { get; set; }
        public string LOT_ATTR16 { get; set; }
        public string LOT_ATTR17 { get; set; }
        public string LOT_ATTR18 { get; set; }
        public string LOT_ATTR19 { get; set; }
        public string LOT_ATTR20 { get; set; }
        public string LOT_ATTR21 { get; set; }
        public string LOT_ATTR22 { get; set; }
        public string LOT_ATTR23 { get; set; }
        public string LOT_ATTR24 { get; set; }
        public string LOT_ATTR25 { get; set; }
        /// <summary>
        /// LOT_ATTR26 and LOT_ATTR27 are nullable dates, so a query comparing them compares dates
        /// and a null column stays null.
        /// </summary>
        public DateTime? LOT_ATTR26 { get; set; }
        public DateTime? LOT_ATTR27 { get; set; }
        public decimal? LOT_ATTR28 { get; set; }
        public decimal? LOT_ATTR29 { get; set; }
        public decimal? LOT_ATTR30 { get; set; }
        /// <summary>
        /// LOT_ATTR31 and LOT_ATTR32 go beyond the thirty numbered attributes on lot_attribute and
        /// are strings.
        /// </summary>
        public string LOT_ATTR31 { get; set; }
        public string LOT_ATTR32 { get; set; }
        /// <summary>
        /// LOT_DATE_A to LOT_DATE_C are strings, not DateTime, so any date held in them is compared
        /// as text under the column's string rules.
        /// </summary>
        public string LOT_DATE_A { get; set; }
        public string LOT_DATE_B { get; set; }
        public string LOT_DATE_C { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
