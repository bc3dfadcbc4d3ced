/*
 * Turns a rule's saved early-warning results into notices, each of which pairs recipients with the
 * results they should receive. Subclasses load the results and group them by the object they
 * concern. This class either sends everything to the fixed emails on the notice line or, when
 * there are none, finds the users tied to each group's object through a user matcher. Init must
 * set the rule ID before Build, since the results load lazily on first read.
 */
using Newtonsoft.Json;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.StandardLib;
using SCM.WMS7.DTO.Enum.EarlyWarning;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.DTO;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Notice.MatchUser;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Notice.BuildNoticeData
{
    public abstract class BuildNoticeDataBase : IBuildNoticeData
    {
        private MatchUserFactory matchUserFactory;

        private string ruleId;

        private IList<IEarlyWarningResult> results;

        /// <summary>
        /// Loaded from GetResults on first read and cached for the life of the instance; a later
        /// Init does not reload them.
        /// </summary>
        protected IList<IEarlyWarningResult> Results
        {
            get
            {
                if (results == null)
                {
                    results = GetResults(ruleId);
                }

                return results;
            }
        }

        public BuildNoticeDataBase(MatchUserFactory matchUserFactory)
        {
            this.matchUserFactory = matchUserFactory;
        }

        public void Init(string ruleId)
        {
            this.ruleId = ruleId;
        }

        public List<NoticeDataInfo> Build(early_warning_rule_notice ruleNotice)
        {
            // No saved results means no notices at all, and no user lookup takes place.
            if (Results.Count == 0)
            {
                return new List<NoticeDataInfo>();
            }

            if (!StringHelper.IsEmpty(ruleNotice.NOTICE_EMAIL))
            {
                // Fixed addresses are split on ';', e.g. "a@x;b@y" gives two, while a trailing ';'
                // leaves an empty entry. One notice carries all results, and UserIds stays unset.
                return new List<NoticeDataInfo> { new NoticeDataInfo { Emails = ruleNotice.NOTICE_EMAIL.Split(';').ToList(), Results = Results } };
            }
            else
            {
                return Group(ruleNotice);
            }
        }

        private List<NoticeDataInfo> Group(early_warning_rule_notice ruleNotice)
        {
            List<NoticeDataInfo> noticeDataInfos = new List<NoticeDataInfo>();
            var groupResults = GroupResults(ruleNotice).GroupBy(x => x.NoticeObject);
            foreach (var groupResult in groupResults)
            {
                // Results whose notice object is null, for example an unmapped
                // contract type, have no recipients and are skipped.
                if (!groupResult.Key.HasValue)
                {
                    continue;
                }

                // One matcher serves each notice object kind; it fetches its user list on the
                // first Match and reuses it for every object ID of that kind.
                var matchUser = matchUserFactory.Create(groupResult.Key.Value);
                foreach (var result in groupResult)
                {
                    var users = matchUser.Match(result.ObjectId);
                    // An object with no matching user produces no notice.
                    if (users.Count != 0)
                    {
                        noticeDataInfos.Add(new NoticeDataInfo
                        {
                            Emails = users.Select(x => x.Email).ToList(),
                            UserIds = users.Select(x => x.UserID).ToList(),
                            Results = result.Results
                        });
                    }
                }
            }

            return noticeDataInfos;
        }

        protected abstract IList<IEarlyWarningResult> GetResults(string ruleId);

        protected abstract List<ResultGroupInfo> GroupResults(early_warning_rule_notice ruleNotice);
    }
}
