/*
 * Contract whose Init takes an early_warning_rule_notice and whose Build turns one NoticeDataInfo
 * into an EventExcuteProcessRequest.
 */
using SCM.WMS7.DTO.Api.Message;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.DTO;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Notice.BuildEventExcute
{
    public interface IBuildEventExcute
    {
        void Init(early_warning_rule_notice ruleNotice);

        EventExcuteProcessRequest Build(NoticeDataInfo noticeDataInfo);
    }
}
