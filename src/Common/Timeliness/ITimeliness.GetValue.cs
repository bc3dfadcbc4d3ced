using System;

namespace SCM.WMS7.Service.Common.Timeliness
{
    /// <summary>
    /// 计算时效接口
    /// </summary>
    public interface ITimeliness
    {
        /// <summary>
        /// 获取结果
        /// </summary>
        int GetValue(DateTime startDate, DateTime endDate);
    }
}
