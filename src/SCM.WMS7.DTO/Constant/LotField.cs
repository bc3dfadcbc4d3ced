/*
 * Declares an empty static class that defines no constants.
 */
namespace SCM.WMS7.DTO.Constant
{
    public static class LotField
    {
    }
}
