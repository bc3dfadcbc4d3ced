/*
 * Fills the notice request for email. The subject and body come from the template, the recipients
 * from the notice data, and the attachment mode from the notice line's NOTICE_FORM.
 */
using SCM.WMS7.DTO.Api.Message;
using Quantum.FrameWorkCore.EFEx;
using SCM.Message.DTO.Enum;
using SCM.WMS7.DTO.Enum.EarlyWarning;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.DTO;
using System.Linq;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Notice.BuildEventExcute
{
    public class BuildEventExcuteEmail : BuildEventExcuteBase
    {
        public BuildEventExcuteEmail(CrudRepositoryBase repo) : base(repo)
        {
        }

        public override EventExcuteProcessRequest Build(NoticeDataInfo noticeDataInfo)
        {
            var request = base.Build(noticeDataInfo);
            var eventExcute = request.EventExcute;
            eventExcute.EMAIL_TITLE = Template.EMAIL_TITLE;
            eventExcute.EMAIL_CONTENT = Template.NOTICE_CONTENT;
            eventExcute.IS_SEND_EMAIL = "Y";
            // Addresses are joined with commas, e.g. [a@x, b@y] gives "a@x,b@y".
            eventExcute.EMAIL_SENDEE = string.Join(",", noticeDataInfo.Emails);
            eventExcute.IS_SEND_ATTACHMENT = GetIsSendAttachment();
            return request;
        }

        /// <summary>
        /// Maps File to SendByFile and Link to SendByLink; any other form, or one that does not
        /// parse, gives NotSend. SendMessageBase uploads a file only for the first two.
        /// </summary>
        private string GetIsSendAttachment()
        {
            var noticeForm = RuleNotice.NOTICE_FORM.ToEnum<EarlyWarningNoticeForm>();
            if (noticeForm != null)
            {
                switch (noticeForm)
                {
                    case EarlyWarningNoticeForm.File:
                        return SendEmailAttachment.SendByFile;
                    case EarlyWarningNoticeForm.Link:
                        return SendEmailAttachment.SendByLink;
                }
            }

            return SendEmailAttachment.NotSend;
        }
    }
}
