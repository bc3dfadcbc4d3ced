/*
 * Carries one notice's recipients, as email addresses and user IDs, together with the
 * early-warning results that the notice reports.
 */
using SCM.WMS7.DTO.Enum.EarlyWarning;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.DTO
{
    public class NoticeDataInfo
    {
        public List<string> Emails;

        public List<string> UserIds;

        public IList<IEarlyWarningResult> Results;
    }
}
