/*
 * Defines two location types: L stored as 0 and S as 1.
 */
namespace SCM.WMS7.Service.CustomsDeclaration.Solvetra
{
    public enum LocType
    {
        L = 0,
        S = 1,
    }
}
