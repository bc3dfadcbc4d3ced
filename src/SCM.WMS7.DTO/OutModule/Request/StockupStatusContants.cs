/*
 * Two-state enum with no explicit values, so WaitingReview is 0 and Completed is 1; reordering the
 * members changes the numbers any stored or compared value relies on.
 */
namespace SCM.WMS7.DTO.OutModule.Request
{
    public enum StockupStatusContants
    {
        WaitingReview,
        Completed,
    }
}
