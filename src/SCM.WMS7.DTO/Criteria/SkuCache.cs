/*
 * Holds one PACK_ID string, which is null until set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Criteria
{
    public class SkuCache
    {
        public string PACK_ID { get; set; }
    }
}
