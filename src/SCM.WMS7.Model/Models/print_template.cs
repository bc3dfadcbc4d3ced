/*
 * Maps print_template rows keyed by PRINT_TEMPLATE_ID. Each row holds header and detail content,
 * an SQL text, a field to sum and four spare string columns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table print_template: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(PRINT_TEMPLATE_ID))]
    [Table("print_template")]
    public partial class print_template
    {
        public string DETAIL_CONTENT { get; set; }
        public string HEADER_CONTENT { get; set; }
        public string PRINT_TEMPLATE_ID { get; set; }
        /// <summary>
        /// Stored as plain text. Nothing in this class checks or runs it.
        /// </summary>
        public string SQL_CONTENT { get; set; }
        public string SUM_FIELD { get; set; }
        public string UDF1 { get; set; }
        public string UDF2 { get; set; }
        public string UDF3 { get; set; }
        public string UDF4 { get; set; }
    }
}
