/*
 * Defines two LPN sizes: Small stored as 0 and Big as 1.
 */
namespace SCM.WMS7.Service.CustomsDeclaration.AlreLia.ShuttlePutaway
{
    public enum LpnType
    {
        Small = 0,
        Big = 1,
    }
}
