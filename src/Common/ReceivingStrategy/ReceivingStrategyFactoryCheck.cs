/*
 * Blocks receiving when the manufacturer lot differs from what was entered at first inspection.
 * The check runs only when PromptOptions holds the string name of PromptOptions.Prompt. The first
 * row of Data must match an equipment detail on the same receipt by SKU and lot, or a
 * BusinessException stops the receipt.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System;
using System.Linq;

namespace SCM.WMS7.Service.Common.ReceivingStrategy
{
    public class ReceivingStrategyFactoryCheck : ReceivingStrategyValidation
    {
        public ReceivingStrategyFactoryCheck(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
        }

        public override DTO.Enum.ReceivingStrategy Strategy => DTO.Enum.ReceivingStrategy.FactoryCheck;

        public override void Check()
        {
            //   收货拦截器说明：
            //   初检拦截器：
            //   手持机输入厂家批号时，如果配置了校验规则：如提示，则按照初检界面录入的厂家批号到初检录入表查询，如果不存在则提示：
            //      厂家批号与初检时不一致
            if (this.PromptOptions == DTO.Enum.PromptOptions.Prompt.ToString())
            {
                //   只判断EQUIPMENT_NO == SKU_ID && EQUIPMENT_UDF1 == EXTERNAL_LOT
                var rdh = Data.First();

                // Only the first row of Data is compared, so other rows in the batch are not
                // checked against the inspection records.
                if (!repository.GetQueryableByQuery<receipt_equipment_detail>(x => x.RECEIPT_ID == rdh.RECEIPT_ID && x.EQUIPMENT_NO == rdh.SKU_ID && x.EQUIPMENT_UDF1 == rdh.EXTERNAL_LOT, false).Any())
                {
                    throw new BusinessException("厂家批号与初检时不一致");
                }
            }
        }
    }
}
