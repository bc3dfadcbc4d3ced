namespace SCM.WMS7.Service.Common.Cache
{
    /// <summary>
    /// 基于仓位的缓存数据
    /// </summary>
    public interface ILocLatestRelatedData
    {
        /// <summary>
        /// 获取最后分配的库位
        /// </summary>
        /// <returns></returns>
        string GetLatestAllocateLoc();

        /// <summary>
        /// 初始化
        /// </summary>
        void Init();
    }
}
