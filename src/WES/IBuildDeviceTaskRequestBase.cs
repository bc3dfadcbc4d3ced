/*
 * Initialises device task request building with a list of task IDs.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.WES
{
    /// <summary>
    /// 构建设备任务请求类
    /// </summary>
    public partial interface IBuildDeviceTaskRequestBase
    {
        void Init(List<string> taskIds);
    }
}
