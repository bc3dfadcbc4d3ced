/*
 * Fills the notice request for the enterprise-group channel: it turns on URL redirect and puts the
 * template's notice content into CURL_CONTENT. Recipients from the notice data are not set on the
 * request.
 */
using SCM.WMS7.DTO.Api.Message;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.DTO;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Notice.BuildEventExcute
{
    public class BuildEventExcuteEnterpriseGroup : BuildEventExcuteBase
    {
        public BuildEventExcuteEnterpriseGroup(CrudRepositoryBase repo) : base(repo)
        {
        }

        public override EventExcuteProcessRequest Build(NoticeDataInfo noticeDataInfo)
        {
            var request = base.Build(noticeDataInfo);
            var eventExcute = request.EventExcute;
            eventExcute.IS_URL_REDIRECT = "Y";
            eventExcute.CURL_CONTENT = Template.NOTICE_CONTENT;
            return request;
        }
    }
}
