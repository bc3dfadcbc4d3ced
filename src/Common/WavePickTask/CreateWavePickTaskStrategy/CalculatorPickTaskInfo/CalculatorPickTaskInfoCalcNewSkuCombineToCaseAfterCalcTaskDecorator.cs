/*
 * Runs the second phase of the new-SKU case merge. When the template's IS_NEW_SKU flag is "Y", it
 * asks the merge decorator passed in to give each merged case one TaskId and to put back the
 * assignments it held out of the order lists.
 */
using Quantum.FrameWorkCore;
using SCM.WMS7.DTO.Enum;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo
{
    /// <summary>
    /// 计算新品倍数拣货融合整件任务后处理装饰者
    /// </summary>
    public class CalculatorPickTaskInfoCalcNewSkuCombineToCaseAfterCalcTaskDecorator : CalculatorPickTaskInfoDecorator
    {
        private CalculatorPickTaskInfoCalcNewSkuCombineToCaseDecorator beforeDecorator;

        public CalculatorPickTaskInfoCalcNewSkuCombineToCaseAfterCalcTaskDecorator(IWmsWorkContext unity,
            CalculatorPickTaskInfoCalcNewSkuCombineToCaseDecorator beforeDecorator) : base(unity)
        {
            this.beforeDecorator = beforeDecorator;
        }

        protected override void Decorator()
        {
            if (!IsValid())
            {
                return;
            }
            // The null-conditional call means a missing merge decorator makes this step do
            // nothing.
            beforeDecorator?.CalcMulitAssignInfoInOneCase();
        }

        private bool IsValid()
        {
            return Template.IS_NEW_SKU == YesOrNo.Y.ToString();
        }
    }
}
