/*
 * Holds one string constant, OT, whose value is those same two letters.
 */
namespace SCM.WMS7.DTO.Edit.Inbound
{
    public static class DataConstants
    {
        public const string OT = "OT";
    }
}
