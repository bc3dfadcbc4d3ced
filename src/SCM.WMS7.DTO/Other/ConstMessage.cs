/*
 * A single Y constant; as const it is inlined into calling code.
 */
namespace SCM.WMS7.DTO.Other
{
    public static class ConstMessage
    {
        public const string Y = "Y";
    }
}
