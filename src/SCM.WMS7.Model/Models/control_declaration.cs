using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table control_declaration: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("control_declaration")]
    public partial class control_declaration
    {
        public string CONTROL_ID { get; set; }
        public string GUID { get; set; }
        public string MENU_ID { get; set; }
        public string NAME { get; set; }
    }
}
