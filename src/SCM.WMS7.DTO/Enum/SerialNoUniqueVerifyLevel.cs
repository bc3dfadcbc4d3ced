/*
 * All is 0, Owner 1 and Sku 2; All is the default.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum SerialNoUniqueVerifyLevel
    {
        All,
        Owner,
        Sku,
    }
}
