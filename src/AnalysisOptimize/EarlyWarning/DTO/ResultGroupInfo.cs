/*
 * Holds one group of early-warning results that share a notice object kind and an object ID. A
 * null kind marks results that get no recipients.
 */
using SCM.WMS7.DTO.Enum.EarlyWarning;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.DTO
{
    public class ResultGroupInfo
    {
        public EarlyWarningNoticeObject? NoticeObject { get; set; }

        public string ObjectId { get; set; }

        public IList<IEarlyWarningResult> Results { get; set; }
    }
}
