/*
 * Declares CasePrintDto with no members, so an instance carries no data.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.wartss
{
    public class CasePrintDto
    {
    }
}
