using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table user_lisense: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(USER_ID))]
    [Table("user_lisense")]
    public partial class user_lisense
    {
        public string IS_ACTIVE { get; set; }
        public string TASK_GAIN_SEQ_TYPE { get; set; }
        public string TASK_LOAD_MODE { get; set; }
        public string USER_ID { get; set; }
    }
}
