/*
 * Refuses receipts that are on hold. Each row with a non-empty R_UDF9 is looked up through the
 * shared ReceiptSignFlagProcessor, and all held receipts are named together in one
 * BusinessException.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.Customized.TorleRo;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.Validation.Customized.TorleRo
{
    /// <summary>
    /// 收货_禁止发运
    /// </summary>
    public class RecepitProhibitShippingValidation : IValidation<List<ReceiptEditDTO>>
    {
        private ReceiptSignFlagProcessor process;
        public RecepitProhibitShippingValidation(ReceiptSignFlagProcessor process)
        {
            this.process = process;
        }

        public void Valid(object data)
        {
            Valid(data as List<ReceiptEditDTO>);
        }

        public void Valid(List<ReceiptEditDTO> data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }
            List<ReceiptEditDTO> errorList = new List<ReceiptEditDTO>();
            foreach (var item in data)
            {
                // Rows whose R_UDF9 is null or empty skip the hold lookup entirely.
                if (!string.IsNullOrEmpty(item.R_UDF9))
                {
                    // The single processor is re-initialised for each receipt, so IsHold is read
                    // right after Init and refers to this item only.
                    process.Init(item.RECEIPT_ID);
                    if (process.IsHold==true)
                    {
                        errorList.Add(item);
                    }
                }
            }

            // Errors are gathered across the whole list first, so one message lists every held
            // receipt ID, joined with commas.
            if (errorList.Count > 0)
            {
                throw new BusinessException(string.Format(C.R("Processor_Validation_Customized_000001"), C.R("RECEIPT_ID"), string.Join(",", errorList.Select(n => n.RECEIPT_ID))));
            }
        }
    }
}
