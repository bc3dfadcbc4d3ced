/*
 * String reason codes; Optimize's value equals its identifier.
 */
namespace SCM.WMS7.DTO.Other.WareHouse
{
    public static class InvMoveReason
    {
        public const string Optimize = "Optimize";
    }
}
