/*
 * Refuses receiving when any receipt line in the batch has a blank unit price in RD_UDF10 of its
 * receipt_detail_udf record. The receipt is taken from the first row of the batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.Common.ReceivingStrategy
{
    public class ReceivingStrategyPriceControl : ReceivingStrategyValidation
    {
        public ReceivingStrategyPriceControl(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
        }

        public override DTO.Enum.ReceivingStrategy Strategy => DTO.Enum.ReceivingStrategy.PriceControl;

        public override void Check()
        {
            // Distinct line IDs keep the Contains list short when several rows share a line.
            List<decimal> lineIds = Data.Select(p => p.RECEIPT_LINE_ID).Distinct().ToList();
            // Lines with no receipt_detail_udf row are not matched, so they do not block
            // receiving; only existing rows with a blank RD_UDF10 do.
            if (context.GetByQuery<receipt_detail_udf>(p => FirstData.RECEIPT_ID == p.RECEIPT_ID && lineIds.Contains(p.LINE_ID), true, false).Any(p => string.IsNullOrWhiteSpace(p.RD_UDF10)))
            {
                throw new BusinessException(C.R("订单明细未设置单价,不允许收货！"));
            }
        }
    }
}
