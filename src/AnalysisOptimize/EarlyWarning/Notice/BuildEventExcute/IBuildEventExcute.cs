/*
 * Turns notice data into an event execution request: Init takes one rule notice, then Build maps
 * one NoticeDataInfo to an EventExcuteProcessRequest.
 */
using SCM.WMS7.DTO.Api.Message;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.DTO;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Notice.BuildEventExcute
{
    /// <summary>
    /// 构造事件执行请处理上下文
    /// </summary>
    public interface IBuildEventExcute
    {
        void Init(early_warning_rule_notice ruleNotice);
        EventExcuteProcessRequest Build(NoticeDataInfo noticeDataInfo);
    }
}
