/*
 * Declared without members, so it holds no data.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.QUALADOR
{
    public class InvCountDetailSumDTO
    {
    }
}
