/*
 * Maps rows of uom for Entity Framework Core, keyed by UOM_ID alone, so one context cannot track
 * two rows that share a UOM_ID under different WH_ID values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table uom: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(UOM_ID))]
    [Table("uom")]
    public partial class uom
    {
        public string IS_ACTIVE { get; set; }
        public string UOM_CHN { get; set; }
        public string UOM_GROUP { get; set; }
        public string UOM_ID { get; set; }
        public string UOM_NAME { get; set; }
        public string WH_ID { get; set; }
    }
}
