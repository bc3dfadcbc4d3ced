using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorTaskInfoBuilder
{
    /// <summary>
    /// 计算器类型构造
    /// </summary>
    public class CalculatorPickTaskInfoBuilder : ICalculatorTaskInfoBuilder
    {
        /// <summary>
        /// The calculator of the wave: the basic pick info wrapped in the task decorators (each
        /// checks its own template switch); the customer port and converge decorators only when the
        /// wave distributes by customer. The running-number decorator is not chained: the task
        /// lists it numbers (waitAssignInfoLists, splitDetails, runningNoTasks) are given it nowhere.
        /// </summary>
        public CalculatorPickTaskInfoAbstrator CreateInstance(IWmsWorkContext unity, List<v_shipping_list> orders, wave wave, wave_template waveTemplate)
        {
            return CreateInstance(unity, orders, wave, waveTemplate, null);
        }

        /// <summary>
        /// The same chain with the stock each group key of grouped order lines may use.
        /// </summary>
        public CalculatorPickTaskInfoAbstrator CreateInstance(IWmsWorkContext unity, List<v_shipping_list> orders, wave wave, wave_template waveTemplate, Dictionary<string, List<vinventory>> groupKeyInvMap)
        {
            CalculatorPickTaskInfoAbstrator calculator = new CalculatorPickTaskInfo(unity) { GroupKeyInvMap = groupKeyInvMap };
            var newSkuCombineToCase = new CalculatorPickTaskInfoCalcNewSkuCombineToCaseDecorator(unity);
            var decorators = new List<CalculatorPickTaskInfoDecorator>
            {
                newSkuCombineToCase,
                new CalculatorPickTaskInfoCalcTaskDecorator(unity),
                new CalculatorPickTaskInfoCalcNewSkuCombineToCaseAfterCalcTaskDecorator(unity, newSkuCombineToCase),
                new CalculatorPickTaskInfoCalcMergePiecePickTaskDecorator(unity)
            };
            if (IsDistributionByCustomer(waveTemplate))
            {
                decorators.Add(new CalculatorPickTaskInfoCalcCustomerLocConvergeDecorator(unity));
                decorators.Add(new CalculatorPickTaskInfoCalcCustomerSplitPickedPortDecorator(unity));
                decorators.Add(new CalculatorPickTaskInfoCalcCustomerGridPortDecorator(unity));
            }
            calculator.Orders = orders;
            calculator.Wave = wave;
            calculator.Template = waveTemplate;
            foreach (var decorator in decorators)
            {
                decorator.SetDecorated(calculator);
                decorator.Orders = orders;
                decorator.Wave = wave;
                decorator.Template = waveTemplate;
                calculator = decorator;
            }
            return calculator;
        }

        /// <summary>
        /// 按客户代配
        /// </summary>
        private bool IsDistributionByCustomer(wave_template template)
            => template.DISTRIBUTION_MODE == "20";
    }

}
