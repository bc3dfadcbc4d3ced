using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table area_container: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(CONTAINER_ID))]
    [Table("area_container")]
    public partial class area_container
    {
        public string AREA { get; set; }
        public string CONTAINER_ID { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string GUID { get; set; }
    }
}
