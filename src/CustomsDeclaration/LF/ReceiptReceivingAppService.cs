/*
 * Runs manual receiving for receipts through a configurable set of processes. Callers register
 * generate processes by key, plus optional pre-receiving, additional, customize and receiving
 * processors, then call ManualReceivingByReceiptDetailLpn. That method runs each generate
 * process's data through one shared receiving processor, after checking that the data has lines,
 * and commits once at the end. InitDicProcess has to be called before any SetGenerateProcess,
 * since the dictionary starts null.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using ReceivingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ReceivingProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration.LF
{
    public class ReceiptReceivingAppService : AppServiceBase
    {
        /// <summary>
        /// Generate processes keyed by text whose part before the first '|' is the receipt id; a
        /// repeated key makes Add throw.
        /// </summary>
        Dictionary<string, IGenerateReceiptDetailHistoryProcess> generateDic;
        IGenerateReceiptDetailHistoryProcess generate;
        IDataProcessor<receipt_detail_history> additionalProcess;
        ICustomizeReceivingProcess customizeProcess;

        ICommandProcessor preReceivingProcess;
        ReceivingProcessor receivingProcessor;

        public ReceiptReceivingAppService(Quantum.Framework.IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        public void InitDicProcess()
        {
            generateDic = new Dictionary<string, IGenerateReceiptDetailHistoryProcess>();
        }

        /// <summary>
        /// Key is dynamic, so the Add call binds at run time and fails unless the key is a string.
        /// </summary>
        public void SetGenerateProcess(IGenerateReceiptDetailHistoryProcess generate, dynamic Key)
        {
            this.generateDic.Add(Key, generate);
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

        /// <summary>
        /// Receives the pallet lines through the generate processes set per receipt and SKU (key
        /// "RECEIPT_ID|lines|SKU_ID"), runs the additional process on each result and commits once.
        /// </summary>
        public void ManualReceivingByReceiptDetailLpn(List<receipt_detail_lpn> receiptLpnDetailList)
        {
            // A processor set through SetReceivingProcessor is used if present; otherwise one is
            // resolved from the container.
            var processor = this.receivingProcessor ?? this.Unity.Resolve<ReceivingProcessor>();
            // Commits are held back during the loop so that all receipts are saved by the single
            // Commit at the end.
            UnitOfWorkWrap.ProhibitCommit();
            foreach (var item in generateDic)
            {
                // For the key R001|2|SKU9 the receipt id is R001.
                string receiptId = item.Key.Split('|')[0];
                var processData = item.Value.GetProcessData();
                CheckHasRdhs(processData, receiptId);

                // The same processor is reused for every entry, so it is re-initialised and given
                // the customize process again each time before the new data is set.
                processor.InitProcess();
                processor.SetCustomizeProcess(customizeProcess);
                // The pre-receiving step runs once per entry, before the data is handed over; the
                // additional process then works on the processor's output.
                preReceivingProcess?.Exceute();
                processor.SetProcessData(processData);
                processor.Exceute(receiptId);
                additionalProcess?.Exceute(processor.Data);
            }
            this.Commit();
        }

        /// <summary>
        /// Throws when no lines were generated. With a receipt id, the message key gets a
        /// "{0}[{1}]" prefix that the format fills with the translated RECEIPT_ID label and the id;
        /// without one, the extra arguments go unused.
        /// </summary>
        private void CheckHasRdhs(List<ReceiptDetailHistoryEditDTO> rdhs, string receiptId = null)
        {
            if (!rdhs.Any())
            {
                string key_name = $"没有可收货明细数据";
                if (!string.IsNullOrEmpty(receiptId))
                {
                    key_name = "{0}[{1}]" + key_name;
                }
                throw new BusinessException(string.Format(C.R(key_name), C.R("RECEIPT_ID"), receiptId));
            }
        }
    }
}
