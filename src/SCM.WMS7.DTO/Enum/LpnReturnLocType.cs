/*
 * InvCount is 0, Pick 1 and Putaway 2, so the default is InvCount.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum LpnReturnLocType
    {
        InvCount,
        Pick,
        Putaway,
    }
}
