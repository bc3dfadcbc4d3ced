/*
 * Maps the lot_template_attribute table for EF Core. Every property is a string column of the same
 * name, and GUID alone is the key, so this model allows several rows with the same LOT_TEMPLATE_ID
 * and LOT_ATTR_FIELD.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table lot_template_attribute: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("lot_template_attribute")]
    public partial class lot_template_attribute
    {
        public string GUID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string LOT_TEMPLATE_ID { get; set; }
        public string LOT_ATTR_FIELD { get; set; }
        public string FIELD_NAME { get; set; }
        public string IS_REPLACE { get; set; }
        public string TABLE_NAME_SC { get; set; }
    }
}
