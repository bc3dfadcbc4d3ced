using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table condition_component: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(COMPONENT_ID))]
    [Table("condition_component")]
    public partial class condition_component
    {
        public string COMPONENT_ID { get; set; }
        public string CONSTRAINT_ID { get; set; }
    }
}
