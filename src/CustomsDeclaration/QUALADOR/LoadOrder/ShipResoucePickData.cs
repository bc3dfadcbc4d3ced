/*
 * Declares the static class ShipResoucePickData, which has no members, in the load order
 * namespace.
 */
namespace SCM.WMS7.Service.CustomsDeclaration.QUALADOR.LoadOrder
{
    public static class ShipResoucePickData
    {
    }
}
