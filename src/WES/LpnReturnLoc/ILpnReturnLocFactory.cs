/*
 * Creates an LPN return location handler from an LPN ID and a type string.
 */
namespace SCM.WMS7.Service.WES.LpnReturnLoc
{
    public interface ILpnReturnLocFactory
    {
        ILpnReturnLoc Create(string lpnId, string type);
    }
}
