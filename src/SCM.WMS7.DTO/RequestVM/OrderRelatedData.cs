/*
 * Declares OrderRelatedData as a static class with no members, so it cannot be instantiated and
 * holds no state.
 */
namespace SCM.WMS7.DTO.RequestVM
{
    public static class OrderRelatedData
    {
    }
}
