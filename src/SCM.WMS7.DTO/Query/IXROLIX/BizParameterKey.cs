/*
 * Holds one business parameter key as a string constant equal to its own name.
 */
namespace SCM.WMS7.DTO.Query.IXROLIX
{
    public static class BizParameterKey
    {
        public const string ApexUser = "ApexUser";
    }
}
