/*
 * Supplies a rule's contract early-warning results and groups them by contract type and charged
 * object, so that each group is matched against the users of that object. The contract type
 * decides which kind of user is matched, and the notice line's own object setting is not read.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum.EarlyWarning;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.DTO;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Notice.MatchUser;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Notice.BuildNoticeData
{
    public class BuildNoticeDataContract : BuildNoticeDataBase
    {
        private CrudRepositoryBase repo;

        public BuildNoticeDataContract(CrudRepositoryBase repo, MatchUserFactory matchUserFactory) : base(matchUserFactory)
        {
            this.repo = repo;
        }

        /// <summary>
        /// The results the rule's last run saved.
        /// </summary>
        protected override IList<IEarlyWarningResult> GetResults(string ruleId)
        {
            return repo.GetByQuery<early_warning_result_contract>(x => x.EARLY_WARNING_RULE_ID == ruleId, isNoTracking: true)
                .ConvertAll(x => (IEarlyWarningResult)x);
        }

        protected override List<ResultGroupInfo> GroupResults(early_warning_rule_notice ruleNotice)
        {
            // Makes one group per distinct pair, e.g. (Customer, C1) and (Customer, C2) give two
            // groups, each matched against CustomerID.
            return Results.OfType<early_warning_result_contract>().ToList().GroupBy(x => new { x.CONTRACT_TYPE_SC, x.CHARGE_OBJECT_ID })
                .Select(x => new ResultGroupInfo
                {
                    NoticeObject = GetNoticeObject(x.Key.CONTRACT_TYPE_SC),
                    ObjectId = x.Key.CHARGE_OBJECT_ID,
                    Results = x.OfType<IEarlyWarningResult>().ToList()
                }).ToList();
        }

        /// <summary>
        /// Matches four type codes exactly and case-sensitively; anything else gives null, and the
        /// base class then skips those results.
        /// </summary>
        private EarlyWarningNoticeObject? GetNoticeObject(string contractType)
        {
            switch (contractType)
            {
                case "Owner":
                    return EarlyWarningNoticeObject.Owner;
                case "Customer":
                    return EarlyWarningNoticeObject.Customer;
                case "Carrier":
                    return EarlyWarningNoticeObject.Carrier;
                case "Vendor":
                    return EarlyWarningNoticeObject.Vendor;
                default:
                    return null;
            }
        }
    }
}
