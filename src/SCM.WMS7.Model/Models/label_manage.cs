using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table label_manage: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("label_manage")]
    public partial class label_manage
    {
        public string GUID { get; set; }
        public string LABEL_COLOR { get; set; }
        public string LABEL_CONTENT { get; set; }
        public string LABEL_TYPE { get; set; }
    }
}
