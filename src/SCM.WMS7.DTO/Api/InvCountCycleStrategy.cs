/*
 * Two-member enum; by declaration order EXACT_CYCLE is 0 and maintain is 1.
 */
namespace SCM.WMS7.DTO.Api
{
    public enum InvCountCycleStrategy
    {
        EXACT_CYCLE,
        maintain,
    }
}
