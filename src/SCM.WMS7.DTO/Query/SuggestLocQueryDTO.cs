/*
 * Describes a candidate location with its current LPN count, status and an optional maximum;
 * MAXLPNQTY may be null, while CURRENTQTY reads 0 when unset.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class SuggestLocQueryDTO
    {
        public int CURRENTQTY { get; set; }
        public string LOC { get; set; }
        public decimal? MAXLPNQTY { get; set; }
        public string PK_LOGICAL_LOC { get; set; }
        public string STATUS { get; set; }
    }
}
