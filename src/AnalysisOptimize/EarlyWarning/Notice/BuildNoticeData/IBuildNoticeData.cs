/*
 * Builds notice data: Init takes a rule id, then Build returns a list of NoticeDataInfo for one
 * early_warning_rule_notice.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.DTO;
using System.Collections.Generic;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Notice.BuildNoticeData
{
    /// <summary>
    /// 构造消息数据
    /// </summary>
    public interface IBuildNoticeData
    {
        void Init(string ruleId);
        List<NoticeDataInfo> Build(early_warning_rule_notice ruleNotice);
    }
}
