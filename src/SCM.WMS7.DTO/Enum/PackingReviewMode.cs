/*
 * Four modes numbered 0 to 3; _11 is 2 and _21 is 3, not 11 and 21.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum PackingReviewMode
    {
        BulkReview,
        SplitCode,
        _11,
        _21,
    }
}
