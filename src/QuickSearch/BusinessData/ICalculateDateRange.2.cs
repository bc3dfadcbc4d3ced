using System;

namespace SCM.WMS7.Service.QuickSearch.BusinessData
{
    /// <summary>
    /// 计算日期范围
    /// </summary>
    public interface ICalculateDateRange
    {
        //向后。特殊业务日期，根据现在时间+3天范围
        bool IsForward { get; set; }

        /// <summary>
        /// 计算日期范围
        /// </summary>
        DateTime Date { get; }
    }
}
