/*
 * Adds an assembly-order check to pick-task generation: after the base validation runs, Validate
 * throws a BusinessException unless the cached task rule's bill type equals the assembly bill
 * code.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.Processor.BaseProcessor;

namespace SCM.WMS7.Service.Common.Processor.WavePickTaskProcess
{
    public class AssemblyGeneratePickTaskProcessor : GeneratePickTaskProcessorBase
    {
        public AssemblyGeneratePickTaskProcessor(IWmsWorkContext unity) : base(unity)
        {
        }

        protected override void Validate()
        {
            base.Validate();
            CheckOrderTypeIsAssemblyOrder();
        }

        private void CheckOrderTypeIsAssemblyOrder()
        {
            if (cacheTaskRuleData.GetTaskRule().BILL_TYPE != BillType.AssemblyBill.Code())
            {
                throw new BusinessException(C.R("任务生成规则单据类型必须是组装工单"));
            }
        }
    }
}
