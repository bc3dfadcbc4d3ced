/*
 * Combines a wave's query data with its pick lines, each a PickInfoWithLocInfo, plus nullable
 * allocated and picked totals for the wave.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.Ixnorex
{
    public class WavePickInfo
    {
        public decimal? WaveAllocatedQty { get; set; }
        public decimal? WavePickedQty { get; set; }
        public List<PickInfoWithLocInfo> pickInfo { get; set; }
        public global::SCM.WMS7.DTO.Query.WaveQueryDTO waveInfo { get; set; }
    }
}
