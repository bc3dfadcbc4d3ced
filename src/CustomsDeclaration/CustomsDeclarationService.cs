/*
 * Declares the static class CustomsDeclarationService, which has no members, in the
 * CustomsDeclaration namespace.
 */
namespace SCM.WMS7.Service.CustomsDeclaration
{
    public static class CustomsDeclarationService
    {
    }
}
