namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 批量删除选项
    /// </summary>
    public class BatchDeleteReceiptOptions
    {
        /// <summary>
        /// 允许部分删除
        /// </summary>
        public bool AllowPartialDelete { get; set; }

        /// <summary>
        /// 跳过没有的单
        /// </summary>
        public bool SkipNotExistOrder { get; set; }
    }
}
