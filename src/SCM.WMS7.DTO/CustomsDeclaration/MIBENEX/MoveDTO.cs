/*
 * Move input: a SKU, source and target locations, a MoveQty that is not nullable, and a
 * dynamic-search QueryModel that starts null.
 */
using SCM.WMS7.DTO.Search;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.MIBENEX
{
    public class MoveDTO
    {
        public string FromLoc { get; set; }
        public decimal MoveQty { get; set; }
        public global::Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel QueryModel { get; set; }
        public string SkuId { get; set; }
        public string ToLoc { get; set; }
    }
}
