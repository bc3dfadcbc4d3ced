/*
 * Enumerates location usage with one value, StorageLoc, numbered 0.
 */
namespace SCM.WMS7.Model.Enum
{
    public enum LocUsageSC
    {
        StorageLoc,
    }
}
