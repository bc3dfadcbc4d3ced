using SCM.WMS7.DTO.Api.Message;
using SCM.WMS7.DTO.Enum.EarlyWarning;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Notice.SendMessage
{
    /// <summary>
    /// 发送消息
    /// </summary>
    public interface ISendMessage
    {
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="request"></param>
        /// <param name="results"></param>
        void Init(EventExcuteProcessRequest request, IList<IEarlyWarningResult> results);

        /// <summary>
        /// 发送
        /// </summary>
        void Send();
    }
}
