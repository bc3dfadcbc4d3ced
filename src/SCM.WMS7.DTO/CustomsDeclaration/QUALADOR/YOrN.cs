/*
 * String constants for the single-letter values "Y" and "N".
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.QUALADOR
{
    public static class YOrN
    {
        public const string N = "N";
        public const string Y = "Y";
    }
}
