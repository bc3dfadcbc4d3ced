using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table route: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ROUTE_ID))]
    [Table("route")]
    public partial class route
    {
        public string DESCR { get; set; }
        public string ROUTE_ID { get; set; }
    }
}
