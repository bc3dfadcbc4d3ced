/*
 * Maps customized_function rows keyed by FUNCTION_CODE, holding CALL_NAME, CALL_TABLE,
 * FUNCTION_TYPE and a parameter count as plain columns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table customized_function: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(FUNCTION_CODE))]
    [Table("customized_function")]
    public partial class customized_function
    {
        public string CALL_NAME { get; set; }
        public string CALL_TABLE { get; set; }
        public string FUNCTION_CODE { get; set; }
        public string FUNCTION_TYPE { get; set; }
        public string IS_ACTIVE { get; set; }
        /// <summary>
        /// Non-nullable decimal that defaults to 0. Converting it with (int) truncates, so 2.5
        /// becomes 2.
        /// </summary>
        public decimal PROCPARAMETER_NUM { get; set; }
    }
}
