/*
 * Supplies a rule's inventory early-warning results and groups them by the object named in the
 * notice line's NOTICE_OBJECT, so the base class can match users against each group. Only owner
 * and vendor grouping exist here; any other setting yields no groups and therefore no grouped
 * notices.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum.EarlyWarning;
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx;
using System.Linq;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.DTO;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Notice.MatchUser;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Notice.BuildNoticeData
{
    public class BuildNoticeDataInv : BuildNoticeDataBase
    {
        private CrudRepositoryBase repo;

        public BuildNoticeDataInv(CrudRepositoryBase repo, MatchUserFactory matchUserFactory) : base(matchUserFactory)
        {
            this.repo = repo;
        }

        /// <summary>
        /// The results the rule's last run saved.
        /// </summary>
        protected override IList<IEarlyWarningResult> GetResults(string ruleId)
        {
            return repo.GetByQuery<early_warning_result_inv>(x => x.EARLY_WARNING_RULE_ID == ruleId, isNoTracking: true)
                .ConvertAll(x => (IEarlyWarningResult)x);
        }

        protected override List<ResultGroupInfo> GroupResults(early_warning_rule_notice ruleNotice)
        {
            // Every group gets this same kind, which picks the user matcher in the base class.
            var noticeObject = ruleNotice.NOTICE_OBJECT.ToEnum<EarlyWarningNoticeObject>();
            var results = Results.OfType<early_warning_result_inv>().ToList();
            var groupResult = Group(results, noticeObject);
            if (groupResult != null)
            {
                return groupResult.Select(x => new ResultGroupInfo
                {
                    NoticeObject = noticeObject,
                    ObjectId = x.Key,
                    Results = x.OfType<IEarlyWarningResult>().ToList()
                }).ToList();
            }

            return new List<ResultGroupInfo>();
        }

        /// <summary>
        /// Owner groups by OWNER_ID and Vendor by VENDOR_ID, e.g. results with owners A, A, B give
        /// group A (two results) and group B (one). Null, Customer or Carrier returns null, which
        /// GroupResults turns into an empty list.
        /// </summary>
        private IEnumerable<IGrouping<string, early_warning_result_inv>> Group(List<early_warning_result_inv> results, EarlyWarningNoticeObject? noticeObject)
        {
            if (noticeObject.HasValue)
            {
                switch (noticeObject.Value)
                {
                    case EarlyWarningNoticeObject.Owner:
                        return results.GroupBy(x => x.OWNER_ID);
                    case EarlyWarningNoticeObject.Vendor:
                        return results.GroupBy(x => x.VENDOR_ID);
                }
            }

            return null;
        }
    }
}
