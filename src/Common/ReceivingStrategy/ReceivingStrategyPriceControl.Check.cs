/*
 * Blocks receiving when any receipt line in the batch has a UDF row whose RD_UDF10 is blank. The
 * error message treats that field as the unit price.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Linq;

namespace SCM.WMS7.Service.Common.ReceivingStrategy
{
    public class ReceivingStrategyPriceControl : ReceivingStrategyValidation
    {
        public ReceivingStrategyPriceControl(IWmsWorkContext unity)
            : base(unity)
        {
        }

        public override DTO.Enum.ReceivingStrategy Strategy => DTO.Enum.ReceivingStrategy.PriceControl;

        public override void Check()
        {
            var lineIds = Data.Select(p => p.RECEIPT_LINE_ID).Distinct().ToList();
            // Lines are looked up under FirstData's RECEIPT_ID. Only existing UDF rows are tested,
            // so a line with no UDF row does not throw.
            if (aiou.GetByQuery<receipt_detail_udf>(p => FirstData.RECEIPT_ID == p.RECEIPT_ID && lineIds.Contains(p.LINE_ID), true, false)
                .Where(p => string.IsNullOrWhiteSpace(p.RD_UDF10)).Any())
            {
                throw new BusinessException(C.R("订单明细未设置单价,不允许收货！"));
            }
        }
    }
}
