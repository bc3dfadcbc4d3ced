/*
 * Location type enum with two single-letter members.
 */
namespace SCM.WMS7.Service.CustomsDeclaration.Solvetra
{
    public enum LocType
    {
        L,
        S
    }
}
