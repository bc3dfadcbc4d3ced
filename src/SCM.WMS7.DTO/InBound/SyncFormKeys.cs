/*
 * Declares a sync form key enum with the single member SYNC.
 */
namespace SCM.WMS7.DTO.InBound
{
    public enum SyncFormKeys
    {
        SYNC,
    }
}
