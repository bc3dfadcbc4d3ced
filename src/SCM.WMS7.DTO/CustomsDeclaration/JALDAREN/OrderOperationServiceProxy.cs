/*
 * Static class with no members; there is nothing on it to call.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.JALDAREN
{
    public static class OrderOperationServiceProxy
    {
    }
}
