/*
 * Maps each rework_lot_transfer row, which holds an SKU and LPN with quantity, dates and fifteen
 * lot attribute columns, to an EF Core entity keyed by GUID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table rework_lot_transfer: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("rework_lot_transfer")]
    public partial class rework_lot_transfer
    {
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string GUID { get; set; }
        public string IS_REWORK { get; set; }
        /// <summary>
        /// LOT_ATTR01 to LOT_ATTR15 are separate string columns with two-digit suffixes. Code that
        /// chooses one by number must pad the number, so attribute 5 is LOT_ATTR05; LOT_ATTR5 would
        /// match no property.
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
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        /// <summary>
        /// PRODUCE_DATE, EXPIRE_DATE and the created and updated dates are nullable DateTime
        /// values. EF writes them exactly as set and fills none of them itself.
        /// </summary>
        public DateTime? PRODUCE_DATE { get; set; }
        /// <summary>
        /// QTY is nullable, so a row with no quantity reads back as null, which is distinct from 0.
        /// </summary>
        public decimal? QTY { get; set; }
        public string RLT_UDF1 { get; set; }
        public string RLT_UDF2 { get; set; }
        public string RLT_UDF3 { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
