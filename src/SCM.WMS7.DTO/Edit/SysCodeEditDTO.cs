/*
 * Holds one code type with its IS_NEW flag and creation and update audit fields, with no logic.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SysCodeEditDTO
    {
        public string SYS_CODE_TYPE { get; set; }
        public string CREATED_BY { get; set; }
        /// <summary>
        /// The audit dates are nullable and set independently of the _BY strings.
        /// </summary>
        public DateTime? CREATED_DATE { get; set; }
        public string IS_NEW { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
