/*
 * Builds the base request for an early-warning notice event, and each channel subclass then fills
 * in its own fields. Init must run first: it keeps the rule's notice line and loads its template,
 * which the subclass Build methods read.
 */
using SCM.WMS7.DTO.Api.Message;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.DTO;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Notice.BuildEventExcute
{
    public abstract class BuildEventExcuteBase : IBuildEventExcute
    {
        private CrudRepositoryBase repo;

        protected early_warning_rule_notice RuleNotice { get; private set; }

        protected early_warning_notice_template Template { get; private set; }

        public BuildEventExcuteBase(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        public void Init(early_warning_rule_notice ruleNotice)
        {
            this.RuleNotice = ruleNotice;
            // Loads the template by the notice line's NOTICE_TEMPLATE key; every subclass Build
            // reads its title or content from it.
            this.Template = repo.GetByID<early_warning_notice_template>(ruleNotice.NOTICE_TEMPLATE);
        }

        public virtual EventExcuteProcessRequest Build(NoticeDataInfo noticeDataInfo)
        {
            EventExcuteProcessRequest request = new EventExcuteProcessRequest();
            // ProcessType is Email for every channel; the overriding Build sets the flags for its
            // own channel.
            request.ProcessType = EventExecuteProcessType.Email;
            request.EventExcute = new Message.DTO.EventExcuteProcess.DTOEditEventAfterExcuteProcess();
            request.EventExcute.ES_ID = "预警通知";
            request.EventExcute.IS_ACTIVE = "Y";
            return request;
        }
    }
}
