/*
 * Holds the same move header, pick detail and lot attribute lists, move id and owner id as
 * InvMoveOperationDTO, plus a GUID string.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Validation
{
    public class InvMovePickDetailOperationDTO
    {
        public string GUID { get; set; }
        public InvMoveEditDTO INV_MOVE { get; set; }
        public List<InvMovePickDetailQueryDTO> INV_MOVE_PICK_DETAIL { get; set; }
        public List<LotAttributeQueryDTO> LOT_ATTRIBUTE { get; set; }
        public string MOVE_ID { get; set; }
        public string OWNER_ID { get; set; }
    }
}
