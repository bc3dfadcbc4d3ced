/*
 * Base contract for building device task requests, which is initialised from a list of task IDs.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.WES
{
    public interface IBuildDeviceTaskRequestBase
    {
        /// <summary>
        /// 传递taskId的方式初始化
        /// </summary>
        /// <param name="taskIds"></param>
        void Init(List<string> taskIds);
    }
}
