/*
 * Two LPN size kinds, Small and Big, for shuttle putaway.
 */
namespace SCM.WMS7.Service.CustomsDeclaration.AlreLia.ShuttlePutaway
{
    public enum LpnType
    {
        Small,
        Big
    }
}
