namespace SCM.WMS7.Service.Outbound.WaveReview
{
    /// <summary>
    /// Codes are spaced by ten and rise with progress: 10 not started, 20 in progress, 30 done.
    /// </summary>
    public class ReviewStatus
    {
        /// <summary>
        /// 未开始复核
        /// </summary>
        public static readonly int UnReview = 10;
        /// <summary>
        /// 复核中
        /// </summary>
        public static readonly int Reviewing = 20;
        /// <summary>
        /// 完成复核
        /// </summary>
        public static readonly int Reviewed = 30;
    }
}
