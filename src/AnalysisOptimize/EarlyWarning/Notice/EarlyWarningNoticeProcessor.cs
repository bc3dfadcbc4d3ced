/*
 * Sends the notices set up for one early-warning rule. Init registers the rule id in the shared
 * rule cache. Execute then takes each notice line of that rule and builds its notice data into
 * NoticeDataInfo entries. It turns each entry into an event request with a builder chosen for that
 * line, and passes the request and the entry's Results to a message sender. The data builder and
 * the sender are made from the cached rule on first use and kept for this instance, so Init has to
 * run first.
 */
using SCM.WMS7.DTO.Api.Message;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.DTO;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Notice.BuildEventExcute;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Notice.BuildNoticeData;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Notice.SendMessage;
using System.Collections.Generic;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Notice
{
	public class EarlyWarningNoticeProcessor:IEarlyWarningNoticeProcessor
	{
		private readonly ICacheEarlyWarningRuleRelatedData relatedData;
		private readonly BuildNoticeDataFactory buildNoticeDataFactory;
		private readonly BuildEventExcuteFactory buildEventExcuteFactory;
		private readonly SendMessageFactory sendMessageFactory;

		/// <summary>
		/// Created on first use in GetNoticeDataInfos and reused for every later notice line of
		/// this instance.
		/// </summary>
		private IBuildNoticeData buildNoticeDataProcessor;
		private ISendMessage sendMessageProcessor;

		public EarlyWarningNoticeProcessor(ICacheEarlyWarningRuleRelatedData relatedData, BuildNoticeDataFactory buildNoticeDataFactory, BuildEventExcuteFactory buildEventExcuteFactory, SendMessageFactory sendMessageFactory)
		{
			this.relatedData = relatedData;
			this.buildNoticeDataFactory = buildNoticeDataFactory;
			this.buildEventExcuteFactory = buildEventExcuteFactory;
			this.sendMessageFactory = sendMessageFactory;
		}

		public void Init(string ruleId)
		{
			this.relatedData.Register(ruleId);
		}

		public void Execute()
		{
			foreach (early_warning_rule_notice ruleNotice in this.relatedData.GetNotices())
			{
				this.Execute(ruleNotice);
			}
		}

		private void Execute(early_warning_rule_notice ruleNotice)
		{
			// The event builder is picked per notice line, unlike the data builder and sender,
			// which are made once from the rule.
			IBuildEventExcute buildEventExcute = buildEventExcuteFactory.Create(ruleNotice);
			List<NoticeDataInfo> noticeDataInfos = GetNoticeDataInfos(ruleNotice);
			foreach (var noticeDataInfo in noticeDataInfos)
			{
				EventExcuteProcessRequest eventExcute = buildEventExcute.Build(noticeDataInfo);
				this.SendMessage(eventExcute, noticeDataInfo);
			}
		}

		private void SendMessage(EventExcuteProcessRequest eventExcute, NoticeDataInfo noticeDataInfo)
		{
			if (this.sendMessageProcessor == null)
			{
				this.sendMessageProcessor= this.sendMessageFactory.Create(this.relatedData.Get());
			}

			// The one sender is shared by all entries, so Init must load it with this entry's
			// request and Results before each Send.
			this.sendMessageProcessor.Init(eventExcute, noticeDataInfo.Results);
			this.sendMessageProcessor.Send();
		}

		private List<NoticeDataInfo> GetNoticeDataInfos(early_warning_rule_notice ruleNotice)
		{
			if (this.buildNoticeDataProcessor == null)
			{
				this.buildNoticeDataProcessor = this.buildNoticeDataFactory.Create(this.relatedData.Get());
			}

			return this.buildNoticeDataProcessor.Build(ruleNotice);
		}
	}
}
