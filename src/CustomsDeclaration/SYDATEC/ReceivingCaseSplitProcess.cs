/*
 * Customises receiving for split cases. Valid rejects a received batch whose rows produce more
 * than one key lot, so all rows of one SKU share the same key lot. Execute hands the batch to the
 * generate-data process, which assigns the case ids. SetGenerateDataProcess must be called before
 * Execute, because Execute reaches the process only through that field.
 */
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Cloud.Model;
using SCM.WMS7.Service.CloudIot;
using SCM.WMS7.Service.CloudIot.ReceivingTerminal;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using SCM.WMS7.Service.Common.Processor.Validation.Standard.Receipt;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Lpn;
using SCM.WMS7.Service.NextNumGen;
using SCM.WMS7.Service.ReceiveLit;
using SCM.WMS7.Service.ReceiveSerialLit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.CustomsDeclaration.SYDATEC
{
    /// <summary>
    /// 拆箱收货服务
    /// </summary>
    class ReceivingCaseSplitProcess : ICustomizeReceivingProcess
    {
        private ISkuPackService packInfo;

        bool isGenInnerPack;
        ReceivingGenerateDataProcess generateDataProcess;

        public ReceivingCaseSplitProcess(ISkuPackService packInfo)
        {
            this.packInfo = packInfo;
        }

        /// <summary>
        /// Supplies the process used by Execute; without it, Execute has nothing to delegate the
        /// case-id assignment to.
        /// </summary>
        public void SetGenerateDataProcess(ReceivingGenerateDataProcess generateDataProcess)
        {
            this.generateDataProcess = generateDataProcess;
        }

        /// <inheritdoc />
        public void Valid(List<receipt_detail_history> data)
        {
            CheckKeyLotsUnique(data);
        }

        private void CheckKeyLotsUnique(List<receipt_detail_history> data)
        {
            // Rows with key lots K1 and K1 pass, while K1 and K2 throw with the first row's SKU in
            // the message; an empty batch has zero distinct values and passes.
            if (data.Select(n => n.KEY_LOT).Distinct().Count() > 1)
            {
                throw new BusinessException(string.Format(C.R("该物料[{0}]收货产生多个关键批次,请检查批次模板和入库明细设置"), data.First().SKU_ID));
            }
        }

        /// <inheritdoc />
        public void Execute(List<receipt_detail_history> data)
        {

            // Case id assignment is left entirely to the generate-data process, which works on the
            // same rows that Valid checked.
            generateDataProcess.SetCaseId(data);
        }
    }
}
