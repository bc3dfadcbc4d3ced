/*
 * Enum in which EmptyTray is 0 and EmptyContainerReturnLoc is 1.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.SolnoRen
{
    public enum Operate
    {
        EmptyTray,
        EmptyContainerReturnLoc,
    }
}
