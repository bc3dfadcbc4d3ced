/*
 * Maps the label table keyed by LABEL_ID. GUID is an ordinary column here, and LABEL_RULE_ID holds
 * a label_generate_rule key as a plain string, with no navigation property or foreign-key
 * attribute on this class.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table label: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(LABEL_ID))]
    [Table("label")]
    public partial class label
    {
        public string GUID { get; set; }
        public string LABEL_ID { get; set; }
        public string LABEL_RULE_ID { get; set; }
        public string LABEL_TYPE { get; set; }
        public string LABEL_UDF1 { get; set; }
        public string LABEL_UDF2 { get; set; }
        public string LABEL_UDF3 { get; set; }
        public string LABEL_UDF4 { get; set; }
    }
}
