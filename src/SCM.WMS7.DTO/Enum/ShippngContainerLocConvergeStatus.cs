/*
 * Fifteen statuses numbered 0 to 14: Assigned 0, Completed 1, Complete 9, Converged 12, Disperse
 * 14; similar names hold different numbers.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum ShippngContainerLocConvergeStatus
    {
        Assigned,
        Completed,
        NotAssignedConvergeLoc,
        ConvergeComplete,
        InsprctionComplete,
        WaitConvergePick,
        TobeLocConvergeReview,
        CompletedConverge,
        Done,
        Complete,
        Colsed,
        InCenter,
        Converged,
        NotRequired,
        Disperse,
    }
}
