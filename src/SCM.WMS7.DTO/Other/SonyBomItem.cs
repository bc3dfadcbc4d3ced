using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    /// <summary>One component line of a Sony BOM (numbers as text, parsed by the caller).</summary>
    public class SonyBomItem
    {
        public string COMPONENT_SKU_ID { get; set; }
        public string COMPONENT_SKU_NAME { get; set; }
        public string SEQ_NO { get; set; }
        public string BOM_QTY { get; set; }
        public string IS_MAIN_CONPONENT { get; set; }
    }
}
