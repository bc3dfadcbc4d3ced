using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table sys_dic: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("sys_dic")]
    public partial class sys_dic
    {
        public string TYPE { get; set; }
        public string VALUE_CODE { get; set; }
        public string VALUE_NAME { get; set; }
    }
}
