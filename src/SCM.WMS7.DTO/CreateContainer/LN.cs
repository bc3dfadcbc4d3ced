/*
 * Holds the constant IN, a string equal to its name.
 */
namespace SCM.WMS7.DTO.CreateContainer
{
    public static class LN
    {
        public const string IN = "IN";
    }
}
