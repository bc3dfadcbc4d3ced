namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 上架方法
    /// 主要为了区分上架方法的不同步骤对应，然后操作
    /// </summary>
    public enum PutawayMethodType
    {
        /// <summary>
        /// Values are explicit, so reordering members keeps the stored numbers.
        /// </summary>
        LPN = 0, 

        CASE = 1,

        SKU = 2
    }
}
