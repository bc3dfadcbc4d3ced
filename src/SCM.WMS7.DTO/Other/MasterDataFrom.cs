/*
 * Two sources; the first member is zero and so the default, and SKU is one.
 */
namespace SCM.WMS7.DTO.Other
{
    public enum MasterDataFrom
    {
        Obtalix,
        SKU,
    }
}
