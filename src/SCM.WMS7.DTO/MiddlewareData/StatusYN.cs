/*
 * Holds the status flag value Y.
 */
namespace SCM.WMS7.DTO.MiddlewareData
{
    public static class StatusYN
    {
        public const string Y = "Y";
    }
}
