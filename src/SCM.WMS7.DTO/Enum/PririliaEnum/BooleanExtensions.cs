/*
 * Holds one string constant, STRING_Y, whose value is "Y".
 */
namespace SCM.WMS7.DTO.Enum.PririliaEnum
{
    public static class BooleanExtensions
    {
        public const string STRING_Y = "Y";
    }
}
