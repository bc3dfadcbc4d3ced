/*
 * Fills the notice request for in-system messages, which go to the notice data's user IDs with the
 * template's notice content.
 */
using SCM.WMS7.DTO.Api.Message;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.DTO;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Notice.BuildEventExcute
{
    /// <summary>
    /// 系统内消息
    /// </summary>
    public class BuildEventExcuteSystemMessage : BuildEventExcuteBase
    {
        public BuildEventExcuteSystemMessage(CrudRepositoryBase repo) : base(repo)
        {
        }

        public override EventExcuteProcessRequest Build(NoticeDataInfo noticeDataInfo)
        {
            var request = base.Build(noticeDataInfo);
            var eventExcute = request.EventExcute;
            eventExcute.IS_SEND_MSG = "Y";
            // User IDs are joined with commas; only the grouped path of BuildNoticeDataBase fills
            // them, not the path taken when the notice line lists emails.
            eventExcute.MSG_SENDEE = string.Join(",", noticeDataInfo.UserIds);
            eventExcute.MSG_CONTENT = Template.NOTICE_CONTENT;
            return request;
        }
    }
}
