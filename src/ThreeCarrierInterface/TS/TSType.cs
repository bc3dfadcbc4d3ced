namespace SCM.WMS7.Service.ThreeCarrierInterface.TS
{
    /// <summary>
    /// TS时间戳类型
    /// </summary>
    public enum TSType
    {
        /// <summary>
        /// 13位十进制的时间戳 比如：1586162355110
        /// </summary>
        TimeStamp,

        /// <summary>
        /// yyyyMMddHHmmssfff 格式的时间戳 比如：20200406155237000
        /// </summary>
        DateTime
    }
}
