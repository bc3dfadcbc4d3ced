namespace SCM.WMS7.Service.ModuleTip
{
    /// <summary>
    /// Carries the ids a tip needs: one business id and its line ids as a single string.
    /// </summary>
    public class TipDataSource
    {
        /// <summary>
        /// 任务ID
        /// </summary>
        public string BussnessId { get; set; }
        /// <summary>
        /// 任务行ID
        /// </summary>
        public string BussnessLineIds { get; set; }
    }
}
