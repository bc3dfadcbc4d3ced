/*
 * Three string constants, PreQc, PtQc and Qc, each equal to its name.
 */
namespace SCM.WMS7.DTO.Enum
{
    public static class QcFlow
    {
        public const string PreQc = "PreQc";
        public const string PtQc = "PtQc";
        public const string Qc = "Qc";
    }
}
