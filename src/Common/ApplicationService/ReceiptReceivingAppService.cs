/*
 * Holds the collaborators for a receipt receiving flow, a set of guard checks and three message
 * senders. The collaborators come in through setter methods rather than the constructor, so each
 * stays null until its setter is called. SetGenerateProcess also creates the history list that
 * ReceiptDetailHistorys returns. The guard checks throw BusinessException when a rule fails and
 * return quietly otherwise. Each sender hands a SendMessageProcess call to
 * TaskContextExtensions.RunAsync.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailProcess;
using SCM.WMS7.DTO.Query.Order;
using Quantum.FrameWorkCore.EFEx.Dapper;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Newtonsoft.Json;
using System.Linq.Expressions;
using System.Data;
using SCM.WMS7.DTO.Edit.Mobile;
using SCM.WMS7.Service.Common.Processor.ImportDataProcess;
using SCM.WMS7.DTO.Global;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.ReceiptOrderProcess;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Common.PutawayLoc;
using SCM.WMS7.Service.Common.MobileReceiving;
using SCM.WMS7.Service.Inbound;
using Pooch = System.Collections.Concurrent.ConcurrentDictionary<string, Quantum.FrameWorkCore.EFEx.DynamicSearch.QueryMethod>;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class ReceiptReceivingAppService : AppServiceBase
    {
        private IGenerateReceiptDetailHistoryProcess generate;
        private IDataProcessor<receipt_detail_history> additionalProcess;
        private ICustomizeReceivingProcess customizeProcess;
        private ICommandProcessor preReceivingProcess;
        private ReceivingProcessor receivingProcessor;
        /// <summary>
        /// Receipt detail history rows; created only in SetGenerateProcess, so this is null until
        /// that setter has run.
        /// </summary>
        private List<receipt_detail_history> historys;
        private IGenerateReceiptProcess generateReceiptProcess;
        private IPutawayDetailSuggestLocProcess putawayDetailSuggestLocProcess;
        /// <summary>
        /// Only the three shared dependencies go to AppServiceBase; every process field starts as
        /// null.
        /// </summary>
        public ReceiptReceivingAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
            : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        public void SetGenerateProcess(IGenerateReceiptDetailHistoryProcess generate)
        {
            this.generate = generate;
            // A new empty list is made on each call, so a list returned earlier by
            // ReceiptDetailHistorys is no longer the one this service holds.
            historys = new List<receipt_detail_history>();
        }

        public void SetPreReceivingProcess(ICommandProcessor preReceivingProcess)
        {
            this.preReceivingProcess = preReceivingProcess;
        }

        public void SetAdditionalProcess(IDataProcessor<receipt_detail_history> additionalProcess)
        {
            this.additionalProcess = additionalProcess;
        }

        internal void SetCustomizeProcess(ICustomizeReceivingProcess customizeProcess)
        {
            this.customizeProcess = customizeProcess;
        }

        public void SetReceivingProcessor(ReceivingProcessor receivingProcessor)
        {
            this.receivingProcessor = receivingProcessor;
        }

        public void SetGenerateReceiptProcess(IGenerateReceiptProcess generateReceiptProcess)
        {
            this.generateReceiptProcess = generateReceiptProcess;
        }

        public void SetCachePutawayDetailSuggestLocProcess(IPutawayDetailSuggestLocProcess putawayDetailSuggestLocProcess)
        {
            this.putawayDetailSuggestLocProcess = putawayDetailSuggestLocProcess;
        }

        private void CheckHasRelatedDetail(string receiptId, List<receipt_serial_detail> receiptSerialDetails)
        {
            // GetValueOrDefault maps a null RECEIPT_LINE_ID to 0, so null, zero and negative ids
            // all count as unlinked; e.g. lines {5, null, 0} flag the second and third serials.
            var errorSerials = receiptSerialDetails.Where(n => n.RECEIPT_LINE_ID.GetValueOrDefault() <= 0).Select(n => n.SERIAL_NO).ToList();
            if (errorSerials.Count > 0)
            {
                // All unlinked serials are reported together in one exception, passed through
                // Plain(), rather than failing on the first.
                throw new BusinessException(string.Format("入库单[{0}]序列号[{1}]没有对应的入库明细".R(), receiptId, errorSerials.Plain()));
            }
        }

        /// <summary>
        /// 校验入库单下是否有货主不唯一的商品
        /// </summary>
        private void CheckOwnerUnqiue(List<receipt> receips)
        {
            // A null OWNER_ID counts as its own distinct value, so owners {A, A, null} give two
            // and throw; an empty list gives zero and passes.
            var owners = receips.Select(n => n.OWNER_ID).Distinct().ToList();

            if (owners.Count > 1)
            {
                throw new BusinessException("入库单存在多个货主".R());
            }
        }

        //校验收货明细
        private void CheckHasRdhs(List<ReceiptDetailHistoryEditDTO> rdhs, string receiptId = null)
        {
            // The list must not be null, because LINQ Any throws ArgumentNullException on a null
            // source.
            if (!rdhs.Any())
            {
                string message = @"没有可收货明细数据";

                // Only the prefixed template has placeholders; without a receipt id, string.Format
                // ignores the label and the id.
                if (!string.IsNullOrEmpty(receiptId))
                    message = @"{0}[{1}]" + message;

                throw new BusinessException(string.Format(message.R(), "RECEIPT_ID".R(), receiptId));
            }
        }

        private void CheckPutawayDetailsExists(List<putaway_detail> putawayDetails)
        {
            // A null list and an empty list fail in the same way.
            if (putawayDetails == null || !putawayDetails.Any())
            {
                throw new BusinessException("上架明细不存在,请检查!".R());
            }
        }

        public List<receipt_detail_history> ReceiptDetailHistorys
        {
            get { return historys; }
        }



        #region 收货任务成功发送消息

        /// <summary>
        /// Builds a TaskContextWithWh from Unity and passes SendMessageProcess code 2 with the
        /// context u to RunAsync; the two senders below differ only in the code, 4 and 5.
        /// </summary>
        private void SendChannel()
        {
            TaskContextExtensions.RunAsync(new TaskContextWithWh(Unity),
                u =>
                {
                    Unity.GetPubMessageProcess().SendMessageProcess(2, u);
                });
        }

        private void SendCompleteNoReceivedChannel()
        {
            TaskContextExtensions.RunAsync(new TaskContextWithWh(Unity),
              u =>
              {
                  Unity.GetPubMessageProcess().SendMessageProcess(4, u);
              });
        }

        private void SendDoAsnStatusIsCompletedChannel()
        {
            TaskContextExtensions.RunAsync(new TaskContextWithWh(Unity),
                u =>
                {
                    Unity.GetPubMessageProcess().SendMessageProcess(5, u);
                });
        }

        #endregion
    }

}
