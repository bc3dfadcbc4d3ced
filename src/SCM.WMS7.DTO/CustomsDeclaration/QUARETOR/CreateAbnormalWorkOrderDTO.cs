/*
 * Bundles one abnormal work order header with its list of detail edits; both are null until set.
 */
using SCM.WMS7.DTO.Edit;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.QUARETOR
{
    public class CreateAbnormalWorkOrderDTO
    {
        public AbnormalWorkOrderEditDTO abnormalOrder { get; set; }
        public List<AbnormalWorkOrderDetailEditDTO> abnormalOrderDetail { get; set; }
    }
}
