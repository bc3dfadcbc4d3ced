using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table lot_template: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(LOT_TEMPLATE_ID))]
    [Table("lot_template")]
    public partial class lot_template
    {
        public string IS_ACTIVE { get; set; }
        public string LOT_TEMPLATE_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
