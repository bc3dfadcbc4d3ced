/*
 * Holds two CustomsDeclaration string constants, each equal to its own name.
 */
namespace SCM.WMS7.DTO.Param
{
    public static class IL_C
    {
        public const string CustomsDeclaration_000303 = "CustomsDeclaration_000303";
        public const string CustomsDeclaration_000301 = "CustomsDeclaration_000301";
    }
}
