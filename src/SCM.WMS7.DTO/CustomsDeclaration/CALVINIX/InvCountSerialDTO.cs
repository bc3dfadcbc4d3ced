using SCM.WMS7.DTO.SysMgr;
using SCM.WMS7.DTO.Edit;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.CALVINIX
{
    public class InvCountSerialDTO
    {
        public decimal CountQty { get; set; }
        public string InvCountDetailType { get; set; }
        public string InvCountId { get; set; }
        public string LPN_ID { get; set; }
        public string Loc { get; set; }
        public InvCountScanDataModel ScanData { get; set; }
        public List<InvSerialEditDTO> SerialDtos { get; set; }
    }
}
