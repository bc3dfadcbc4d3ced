using System;

namespace SCM.WMS7.Service.ThreeCarrierInterface.TS
{
    /// <summary>
    /// 时间戳类型
    /// </summary>
    public enum TSType
    {
        /// <summary>
        /// 时间戳
        /// </summary>
        TimeStamp,
        /// <summary>
        /// 日期时间
        /// </summary>
        DateTime
    }
}
