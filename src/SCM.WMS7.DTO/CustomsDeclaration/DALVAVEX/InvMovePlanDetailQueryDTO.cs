/*
 * Query input that holds only a MOVE_ID string.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.DALVAVEX
{
    public class InvMovePlanDetailQueryDTO
    {
        public string MOVE_ID { get; set; }
    }
}
