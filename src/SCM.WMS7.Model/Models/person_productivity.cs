using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table person_productivity: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(PERSON_PRODUCTIVITY_ID))]
    [Table("person_productivity")]
    public partial class person_productivity
    {
        public string IS_ACTIVE { get; set; }
        public string PERSON_PRODUCTIVITY_ID { get; set; }
    }
}
