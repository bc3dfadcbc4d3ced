using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table lot_attribute_code: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GROUP_ID), nameof(CODE_ID))]
    [Table("lot_attribute_code")]
    public partial class lot_attribute_code
    {
        public string CHILD_GROUP_ID { get; set; }
        public string CODE_ID { get; set; }
        public string CODE_NAME { get; set; }
        /// <summary>Not a column: a value the service layer carries on the row.</summary>
        [NotMapped]
        public string Code { get; set; }
        public string GROUP_ID { get; set; }
        public string GROUP_NAME { get; set; }
        public string IS_ACTIVE { get; set; }
        public string LAC_UDF2 { get; set; }
        public string PARENT_CODE_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
