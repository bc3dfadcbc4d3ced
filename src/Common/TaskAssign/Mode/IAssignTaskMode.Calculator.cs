using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.TaskAssign.Mode
{
    /// <summary>
    /// 作业分配模式接口
    /// </summary>
    public interface IAssignTaskMode
    {
        /// <summary>
        /// 单人最大作业数量
        /// </summary>
        int? MaxTaskCount { get; set; }

        /// <summary>
        /// 计算
        /// </summary>
        List<AssignTaskResult> Calculator(List<string> taskIds, List<user_lisense_detail> users);
    }
}
