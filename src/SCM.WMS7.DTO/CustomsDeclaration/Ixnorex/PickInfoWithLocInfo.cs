/*
 * Wraps one summed wave pick detail with two location strings, pieceLoc and storageLoc, and serves
 * as an entry of WavePickInfo.pickInfo.
 */
using SCM.WMS7.DTO.Query;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.Ixnorex
{
    public class PickInfoWithLocInfo
    {
        public WavePickDetailSumQueryDTO pickDetail { get; set; }
        public string pieceLoc { get; set; }
        public string storageLoc { get; set; }
    }
}
