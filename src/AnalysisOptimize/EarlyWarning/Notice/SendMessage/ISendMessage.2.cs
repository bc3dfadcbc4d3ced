/*
 * Contract whose Init pairs an EventExcuteProcessRequest with a list of IEarlyWarningResult items,
 * while Send takes no arguments.
 */
using SCM.WMS7.DTO.Api.Message;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Notice.SendMessage
{
    public interface ISendMessage
    {
        void Init(EventExcuteProcessRequest request, IList<IEarlyWarningResult> results);

        void Send();
    }
}
