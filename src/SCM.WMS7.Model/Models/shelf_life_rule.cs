using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table shelf_life_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ID))]
    [Table("shelf_life_rule")]
    public partial class shelf_life_rule
    {
        public string ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string OWNER_ID { get; set; }
    }
}
