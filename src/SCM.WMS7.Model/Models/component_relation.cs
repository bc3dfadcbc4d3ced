using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table component_relation: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("component_relation")]
    public partial class component_relation
    {
        public string GUID { get; set; }
        public string RELATION { get; set; }
        public string RULE_ID { get; set; }
        public string RULE_TYPE { get; set; }
    }
}
