/*
 * Holds the No flag value N.
 */
namespace SCM.WMS7.DTO.MyException
{
    public static class NoPackNoReview
    {
        public const string No = "N";
    }
}
