/*
 * Names the value 0 as an int constant, the same value as IntegerConstant.Zero.
 */
namespace SCM.WMS7.DTO.Query.IXROLIX
{
    public static class NumberConstant
    {
        public const int Zero = 0;
    }
}
