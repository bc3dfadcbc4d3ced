using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table print_record_history: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("print_record_history")]
    public partial class print_record_history
    {
        public string PRINT_ORDER_ID { get; set; }
        public string PRINT_ORDER_TYPE { get; set; }
    }
}
