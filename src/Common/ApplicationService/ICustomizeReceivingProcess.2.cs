using System.Collections.Generic;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 自定义收货过程
    /// </summary>
    public interface ICustomizeReceivingProcess
    {
        /// <summary>
        /// 数据校验
        /// </summary>
        /// <param name="data"></param>
        void Valid(List<receipt_detail_history> data);

        /// <summary>
        /// 执行.
        /// </summary>
        /// <param name="data"></param>
        void Execute(List<receipt_detail_history> data);
    }
}
