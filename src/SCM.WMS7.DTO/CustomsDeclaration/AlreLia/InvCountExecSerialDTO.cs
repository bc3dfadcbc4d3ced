/*
 * Carries one serial count execution: count, task, location and carton, the counted quantity, the
 * scanned serials and the scan data. SerialCountType is a plain int, so zero is sent when unset.
 */
using SCM.WMS7.DTO.SysMgr;
using SCM.WMS7.DTO.Enum;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.AlreLia
{
    public class InvCountExecSerialDTO
    {
        public string CartonNumber { get; set; }
        public decimal CountQty { get; set; }
        public string InvCountDetailType { get; set; }
        public string InvCountId { get; set; }
        public string InvCountTaskId { get; set; }
        public string Loc { get; set; }
        public InvCountScanDataModel ScanData { get; set; }
        public int SerialCountType { get; set; }
        public List<string> SerialNos { get; set; }
    }
}
