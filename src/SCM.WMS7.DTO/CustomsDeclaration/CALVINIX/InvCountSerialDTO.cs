using SCM.WMS7.DTO.SysMgr;
using SCM.WMS7.DTO.Edit;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.CALVINIX
{
    /// <summary>A scanned count of serials that InvCountSerialAdditionalProcess and CalvinixService read member by member (mapped onto no entity, filled from no table).</summary>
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
