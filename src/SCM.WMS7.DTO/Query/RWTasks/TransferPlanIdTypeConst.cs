/*
 * Holds one id type code, LPN, whose value equals its name.
 */
namespace SCM.WMS7.DTO.Query.RWTasks
{
    public static class TransferPlanIdTypeConst
    {
        public const string LPN = "LPN";
    }
}
