/*
 * Describes a table column by field name, description and type, all strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class TableField
    {
        public string FIELD { get; set; }
        public string FIELD_DESC { get; set; }
        public string FIELD_TYPE { get; set; }
    }
}
