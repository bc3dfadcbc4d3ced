/*
 * Filter takes the work context, the receipt details and the filter info, and returns a list of
 * receipt details; the context is passed on each call instead of being stored, and IsValid is
 * read-only.
 */
using System.Collections.Generic;
using Quantum.Framework;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.ReceivingFilterDetail
{
    /// <summary>
    /// 当前逻辑自由控制，有数据才有效无数据无效
    /// 这样写目的：减少外面判断次数（本来也是外面判断）
    /// </summary>
    public interface IReceivingFilterDetail
    {
        bool IsValid { get; }

        /// <summary>
        /// 过滤条件
        /// 1.过滤掉完成的
        /// 2.过滤掉可能数量为0的数据（比如最大数量超收）
        /// </summary>
        List<receipt_detail> Filter(IWmsWorkContext unity, List<receipt_detail> details, ReceivingFilterInfo filterInfo);
    }
}
