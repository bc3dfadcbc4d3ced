using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table pre_post_component: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(COMPONENT_ID))]
    [Table("pre_post_component")]
    public partial class pre_post_component
    {
        public string COMPONENT_ID { get; set; }
        public string POST_STRATEGY { get; set; }
        public string PROCESS_TYPE { get; set; }
    }
}
