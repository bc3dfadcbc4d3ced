/*
 * Wave view with status, type and nullable allocated quantity, one PICK and a PICK_LIST of
 * PickDetailGrpSkuLotLocQuery rows, and PICK_INFO strings; both lists stay null until assigned.
 */
using Quantum.FrameWorkCore.EFEx.ModelIncludeQuery;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class BDWaveQueryDTO
    {
        public decimal? ALLOCATED_QTY { get; set; }
        public PickDetailGrpSkuLotLocQuery PICK { get; set; }
        public List<string> PICK_INFO { get; set; }
        public List<PickDetailGrpSkuLotLocQuery> PICK_LIST { get; set; }
        public string WAVE_STATUS_SC { get; set; }
        public string WAVE_TYPE { get; set; }
    }
}
