/*
 * Names a table, field and sort direction, all as strings, for ordering.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class WaveTemplateRotationDTO
    {
        public string FIELD_NAME { get; set; }
        public string SORT_DIRECTION { get; set; }
        public string TABLE_NAME { get; set; }
    }
}
