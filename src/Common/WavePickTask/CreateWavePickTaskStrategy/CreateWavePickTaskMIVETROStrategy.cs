/*
 * Adapts the basic wave pick task strategy for this variant. It supplies a task info builder that
 * shares the strategy's GroupLotKeyInvMap, turns on lot grouping, and extends the base default
 * pack options with one extra setting.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorTaskInfoBuilder;
using SCM.WMS7.Service.SkuManage;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy
{
    public class CreateWavePickTaskMIVETROStrategy : CreateWavePickTaskBasicStrategy
    {
        public CreateWavePickTaskMIVETROStrategy(IWmsWorkContext unity) : base(unity) { }

        /// <summary>
        /// The builder gets the base's GroupLotKeyInvMap, so it reads the same lot-keyed inventory
        /// map the strategy holds.
        /// </summary>
        protected override ICalculatorTaskInfoBuilder GetBuilder() { return new CalculatorMIVETROPickTaskInfoBuilder(GroupLotKeyInvMap); }

        protected override bool IsGroupByLot => true;

        #region 默认包装
        protected override PackDetailWrapOptions GetPackDefault()
        {
            const int defaultPack = 1;
            var packOptionsData = base.GetPackDefault();
            // The new setting is appended after the base settings, so the base defaults stay and
            // this level 3, quantity 1 entry sits alongside them.
            packOptionsData.WrapSettings.Add(new PackDetailWrapSetting()
            {
                WrapData = new pack_detail() { PACK_LEVEL = "3", PACK_QTY = defaultPack },
                IsOnlyDefaultData = true,//sku 没有填装，仍然生成整包数量的task
            });
            return packOptionsData;
        }
        #endregion
    }
}
