/*
 * Holds one string constant whose text equals its name, ExecuteInvCountPlan.
 */
namespace SCM.WMS7.DTO.Enum
{
    public class InvCountOprationDesc
    {
        public const string ExecuteInvCountPlan = "ExecuteInvCountPlan";
    }
}
