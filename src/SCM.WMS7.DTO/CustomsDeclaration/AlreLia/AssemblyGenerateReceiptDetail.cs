using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.DTO.CustomsDeclaration.AlreLia
{
    /// <summary>A receipt line made from an assembly: the assembly line, its picks and its serials.</summary>
    public class AssemblyGenerateReceiptDetail
    {
        public assembly_detail AssemblyDetail { get; set; }
        public List<assembly_pick_detail> AssemblyPickDetails { get; set; }
        public List<assembly_serial_detail> AssemblySerialDetails { get; set; }
        public decimal LineId { get; set; }
    }
}
