/*
 * Sends one early-warning notice for a built request and its results. Init must come before Send.
 * Send may first upload an Excel file of the results as an attachment, then deletes and recreates
 * the event execute process under the subclass's ES GUID from the request. Last, it saves an event
 * log under the subclass's event code that carries the first result and the attachment ID.
 * Subclasses supply the workbook, the ES GUID and the event code.
 */
using SCM.WMS7.DTO.Api.Message;
using SCM.WMS7.DTO.Enum.EarlyWarning;
using Aspose.Cells;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.FileEx.QuantumFile;
using Quantum.FrameWorkCore.UserSession;
using SCM.Configration.DTO.Edit;
using SCM.Message.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ThirdParty;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Notice.SendMessage
{
    public abstract class SendMessageBase : ISendMessage
    {
        private IWmsWorkContext unity;

        private EventExcuteProcessRequest request;

        /// <summary>
        /// Attachment ID returned by UploadFile and passed to the event log; it is empty when no
        /// file was uploaded.
        /// </summary>
        private string mercyGid;

        protected IList<IEarlyWarningResult> Results { get; private set; }

        public SendMessageBase(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        public void Init(EventExcuteProcessRequest request, IList<IEarlyWarningResult> results)
        {
            // Cleared so that a reused instance does not pass on an earlier send's attachment ID.
            this.mercyGid = string.Empty;
            this.request = request;
            this.Results = results;
        }

        public void Send()
        {
            if (IsUploadFile())
            {
                mercyGid = UploadFile();
            }

            CreateEventExcute();

            SendMessage();
        }

        private string UploadFile()
        {
            // The folder is SCM_TMS, the login user's TTID and the current date as yyyyMMdd, each
            // followed by '/'. The file name is a fresh GUID with .xls, which matches the Excel
            // 97-2003 format written below.
            var requestNo = string.Format("{0}/{1}/{2:yyyyMMdd}/", "SCM_TMS", UserContext.GetLoginUser().TTID, DateTime.Now);
            var fileName = CommonMethod.GenerateGUID() + ".xls";
            using (var ms = new MemoryStream())
            {
                BuildExcel(ms, SaveFormat.Excel97To2003);
                using (var ftp = new QuantumFtp(SCMConfigrationClinet.GetInstance().GetFtpInfo()))
                {
                    ftp.UpLoad(ms, fileName, requestNo, true);
                }
            }

            var dtoAttachmentInfoInfo = new AttachmentInfoEditDTO()
            {
                ATTACHMENT_NAME = fileName,
                FILE_PATH = requestNo + fileName,
                FROM_SYS = "WMS",
                MODULE_NAME = "EarlyWarning",
                BUS_ORDER_ID = CommonMethod.GenerateGUID(),
                RELATED_GUID = CommonMethod.GenerateGUID(),
                STATUS = "20"
            };

            // Returns the ID of the new attachment record, which is kept as mercyGid for the event
            // log.
            return SCMConfigrationClinet.GetInstance().CreateAttachmentInfo(dtoAttachmentInfoInfo);
        }

        private bool IsUploadFile()
        {
            // Uploads only when the request asks for a file or link attachment.
            return request.EventExcute.IS_SEND_ATTACHMENT.IsIn(SendEmailAttachment.SendByFile, SendEmailAttachment.SendByLink);
        }

        private void CreateEventExcute()
        {
            // Deletes the process stored under the same ES GUID before creating it again from this
            // request.
            DeleteEventExcute();
            request.EventExcute.ES_GUID = GetEsGuid();

            SCMMessageClinet.GetInstance().CreateEventExcuteProcess(request);
        }

        private void DeleteEventExcute()
        {
            var deleteEventExcuteProcessRequest = new DeleteEventExcuteProcessRequest()
            {
                EsGUID = GetEsGuid(),
                LineIDs = new List<decimal>() { 1 },
                EventProcessType = SCM.WMS7.DTO.Api.Message.EventExecuteProcessType.Email
            };

            SCMMessageClinet.GetInstance().DeleteEventExcuteProcess(deleteEventExcuteProcessRequest);
        }

        private void SendMessage()
        {
            var loginUser = Utility.GetLoginUser();
            var sessionId = Utility.GetUserSessionID();
            var whGid = CommonMethod.GetWhGid(unity);

            // Only the first result is serialized as the dynamic parameter, so Results must not be
            // empty, since First throws on an empty list.
            var dataParms = new List<Tuple<string, string>>() { new Tuple<string, string>(JsonConvert.SerializeObject(Results.First()), null) };

            MessageTool.SaveEventLogs(
            "WMS",                       //系统
            GetEventCode(),              //事件编码
            dataParms,                   //动态参数
            loginUser,                   //登录用户
            sessionId,                   //sessionid
            null,                        //不传则默认从消息模板中获取
            null,                        //可以为空
            whGid,                       //仓库GID
            CommonMethod.GetWh(unity),   //仓库WH
            mercyGid);
        }

        protected abstract void BuildExcel(Stream response, SaveFormat saveFormat);

        protected abstract string GetEsGuid();

        protected abstract string GetEventCode();
    }
}
