using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table inv_sort_component: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(COMPONENT_ID))]
    [Table("inv_sort_component")]
    public partial class inv_sort_component
    {
        public string COMPONENT_ID { get; set; }
        public string INV_SUMMARY_DIMENSION { get; set; }
        public string ROTATION_RULE_ID { get; set; }
    }
}
