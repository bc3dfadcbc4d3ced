/*
 * Carries just the MOVE_UDF1 value of a move, with no id beside it.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class InvMoveUDfEditDTO
    {
        public string MOVE_UDF1 { get; set; }
    }
}
