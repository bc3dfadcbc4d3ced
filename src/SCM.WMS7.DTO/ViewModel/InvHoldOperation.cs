/*
 * Holds two inventory hold operation names as constants equal to their names.
 */
namespace SCM.WMS7.DTO.ViewModel
{
    public static class InvHoldOperation
    {
        public const string UnInvHold = "UnInvHold";
        public const string AutoInvHold = "AutoInvHold";
    }
}
