/*
 * Has the same shape as the constraint filter, but SEQ_NO is non-nullable and reads 0 when unset,
 * so copying a null across needs care.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ReviewPackingEffectFilterQueryDTO
    {
        public string FILTER_FIELD { get; set; }
        public string FILTER_VALUE { get; set; }
        public string GROUP { get; set; }
        public string LOGIC { get; set; }
        public string OPERATOR { get; set; }
        public decimal SEQ_NO { get; set; }
    }
}
