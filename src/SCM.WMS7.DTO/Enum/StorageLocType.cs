/*
 * Declares a storage location type enum with the single member StorageLoc.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum StorageLocType
    {
        StorageLoc,
    }
}
