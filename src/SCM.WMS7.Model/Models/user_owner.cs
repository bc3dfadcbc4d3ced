using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table user_owner: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(OWNER_ID))]
    [Table("user_owner")]
    public partial class user_owner
    {
        public string OWNER_ID { get; set; }
    }
}
