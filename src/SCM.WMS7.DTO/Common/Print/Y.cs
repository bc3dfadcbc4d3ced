/*
 * Holds two string constants: No is N and Yes is Y.
 */
namespace SCM.WMS7.DTO.Common.Print
{
    public static class Y
    {
        public const string No = "N";
        public const string Yes = "Y";
    }
}
