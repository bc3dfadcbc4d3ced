/*
 * Gives the integers 1 and 0 names as compile-time constants.
 */
namespace SCM.WMS7.DTO.Query.IXROLIX
{
    public static class IntegerConstant
    {
        public const int One = 1;
        public const int Zero = 0;
    }
}
