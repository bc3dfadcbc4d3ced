/*
 * Groups a move's detail lines and plan detail lines under its MOVE_ID; both lists are null until
 * assigned.
 */
using SCM.WMS7.DTO.CustomsDeclaration.DALVAVEX;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class InvMoveExtendQueryDTO
    {
        public List<InvMoveDetailQueryDTO> InvMoveDetails { get; set; }
        public List<InvMovePlanDetailQueryDTO> InvMovePlanDetails { get; set; }
        public string MOVE_ID { get; set; }
    }
}
