/*
 * Class with no members; its instances hold no data of their own.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.OBTADEX
{
    public class RfUdfPrintDTO
    {
    }
}
