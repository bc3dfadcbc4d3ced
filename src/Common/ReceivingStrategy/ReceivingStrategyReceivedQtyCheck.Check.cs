/*
 * In prompt mode, checks that the quantity received for a manufacturer lot matches the quantity
 * recorded at initial inspection. The batch quantity plus the summed EQUIPMENT_UDF7 must equal the
 * summed EQUIPMENT_UDF5.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System;
using System.Linq;

namespace SCM.WMS7.Service.Common.ReceivingStrategy
{
    public class ReceivingStrategyReceivedQtyCheck : ReceivingStrategyValidation
    {
        public ReceivingStrategyReceivedQtyCheck(IWmsWorkContext unity)
            : base(unity)
        {

        }

        public override DTO.Enum.ReceivingStrategy Strategy => DTO.Enum.ReceivingStrategy.ReceivedQtyCheck;

        public override void Check()
        {
            if (PromptOptions == SCM.WMS7.DTO.Enum.PromptOptions.Prompt.ToString())
            {
                // A null RECEIVED_QTY counts as 0.
                var receivedQty = this.Data.Sum(n => n.RECEIVED_QTY ?? 0);

                receipt_detail_history rdh = this.Data.First();
                // Equipment rows are matched by SKU against EQUIPMENT_NO and by external lot
                // against EQUIPMENT_UDF1, all taken from the first record.
                var query = aiou.
                     GetQueryableByQuery<receipt_equipment_detail>(x => x.RECEIPT_ID == rdh.RECEIPT_ID && x.EQUIPMENT_NO == rdh.SKU_ID && x.EQUIPMENT_UDF1 == rdh.EXTERNAL_LOT, false);

                var r = query.Select(x => new
                {
                    x.EQUIPMENT_UDF5,
                    x.EQUIPMENT_UDF7
                }).ToList();

                // With no matching equipment rows, the check is skipped.
                if (r.Any())
                {
                    var actualQty = r.Sum(x => x.EQUIPMENT_UDF7.ToDecimal());
                    var intialReceivingQty = r.Sum(x => x.EQUIPMENT_UDF5.ToDecimal());
                    // For example, a batch of 5 plus 15 already counted equals an inspected 20 and
                    // passes, while an inspected 18 throws.
                    if (receivedQty + actualQty != intialReceivingQty)
                    {
                        throw new BusinessException("厂家批号实收量与初检时接收量不一致");
                    }
                }

            }

        }


    }
}
