using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table data_insulate_user: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(DI_ID), nameof(LINE_ID))]
    [Table("data_insulate_user")]
    public partial class data_insulate_user
    {
        public string DI_ID { get; set; }
        public decimal LINE_ID { get; set; }
        public string USER_ID { get; set; }
        public string USER_NAME { get; set; }
    }
}
