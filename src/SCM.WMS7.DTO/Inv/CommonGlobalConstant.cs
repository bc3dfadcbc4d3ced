/*
 * IsTrue and IsFalse map to the flag strings Y and N.
 */
namespace SCM.WMS7.DTO.Inv
{
    public static class CommonGlobalConstant
    {
        public const string IsFalse = "N";
        public const string IsTrue = "Y";
    }
}
