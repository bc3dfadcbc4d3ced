/*
 * Custom receiving step: Valid receives a list of receipt_detail_history rows, and Execute
 * processes a list of the same type.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 自定义收货处理器
    /// </summary>
    public interface ICustomizeReceivingProcess
    {
        void Valid(List<receipt_detail_history> data);

        /// <summary>
        /// 执行
        /// </summary>
        void Execute(List<receipt_detail_history> data);
    }
}
