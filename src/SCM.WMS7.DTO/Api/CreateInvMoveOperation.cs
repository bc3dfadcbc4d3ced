/*
 * Says whether to create a move order and which integer status it gets.
 */
using SCM.WMS7.DTO.Enum;
namespace SCM.WMS7.DTO.Api
{
    public class CreateInvMoveOperation
    {
        public bool IsCreateMoveOrder { get; set; }
        public int MoveOrderStatus { get; set; }
    }
}
