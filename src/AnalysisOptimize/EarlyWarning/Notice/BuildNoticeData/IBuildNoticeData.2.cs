/*
 * Contract whose Init takes a rule ID string and whose Build turns an early_warning_rule_notice
 * into a list of NoticeDataInfo.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.DTO;
using System.Collections.Generic;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Notice.BuildNoticeData
{
    public interface IBuildNoticeData
    {
        void Init(string ruleId);

        List<NoticeDataInfo> Build(early_warning_rule_notice ruleNotice);

    }
}
