using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table sys_code: the columns the service layer reads and writes.</summary>
    [Table("sys_code")]
    public partial class sys_code
    {
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string IS_NEW { get; set; }
        /// <summary>The key: SysCodeService saves, reads and deletes a code type by it.</summary>
        [System.ComponentModel.DataAnnotations.Key]
        public string SYS_CODE_TYPE { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
