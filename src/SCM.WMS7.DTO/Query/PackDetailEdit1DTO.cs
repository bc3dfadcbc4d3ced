/*
 * Carries one pack level's length, width, height and volume for editing, in the Edit namespace.
 * VOLUME is set on its own; nothing here derives it from the sides.
 */
using SCM.WMS7.DTO.Query;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class PackDetailEdit1DTO
    {
        public string PACK_LEVEL { get; set; }
        public string PACK_ID { get; set; }
        public decimal? LENGTH { get; set; }
        public decimal? WIDTH { get; set; }
        public decimal? HEIGHT { get; set; }
        public decimal? VOLUME { get; set; }
    }
}
