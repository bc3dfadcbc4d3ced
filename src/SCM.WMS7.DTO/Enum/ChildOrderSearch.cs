/*
 * ChildOrder is 0 and the default, and ChildPackage is 1.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum ChildOrderSearch
    {
        ChildOrder,
        ChildPackage,
    }
}
