/*
 * Inside GlobalConstant the plain name String resolves to the nested flag class rather than
 * System.String, though the string keyword is unaffected.
 */
namespace SCM.WMS7.DTO.Interact.CustomsDeclarations.Solviria
{
    public static class GlobalConstant
    {
        /// <summary>The Y/N flag values.</summary>
        public static class String
        {
            public const string Y = "Y";
            public const string N = "N";
        }
    }
}
