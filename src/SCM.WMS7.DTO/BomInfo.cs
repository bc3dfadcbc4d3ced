using System;
using System.Collections.Generic;
using SCM.WMS7.Model.Models;
namespace SCM.WMS7.DTO
{
    /// <summary>
    /// A SKU's bill of materials with its lines.
    /// </summary>
    public class BomInfo
    {
        public bom Bom { get; set; }
        public List<bom_detail> Details { get; set; }
    }
}
