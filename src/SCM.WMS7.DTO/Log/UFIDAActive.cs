/*
 * Holds the active flag value Y.
 */
namespace SCM.WMS7.DTO.Log
{
    public static class UFIDAActive
    {
        public const string Y = "Y";
    }
}
