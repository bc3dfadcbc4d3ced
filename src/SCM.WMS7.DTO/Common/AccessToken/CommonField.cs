/*
 * String flag constants: FIELD_YES is Y and FIELD_NO is N.
 */
namespace SCM.WMS7.DTO.Common.AccessToken
{
    public static class CommonField
    {
        public const string FIELD_YES = "Y";
        public const string FIELD_NO = "N";
    }
}
