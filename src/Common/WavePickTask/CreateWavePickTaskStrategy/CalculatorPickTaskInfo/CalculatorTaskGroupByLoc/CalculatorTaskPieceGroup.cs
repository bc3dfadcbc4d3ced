/*
 * Groups one-piece-to-bag details into one task per location, giving each unit its own detail when
 * the SKU rule marks bulk goods or the detail is EA.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy.CalculatorPickTaskInfo.CalculatorTaskGroupByLoc
{
    public class CalculatorTaskPieceGroup : CalculatorTaskGroupAbstrator
    {
        public CalculatorTaskPieceGroup(IWmsWorkContext unity) : base(unity) { }

        protected override bool IsOneItemOneContainer(WavePickTaskInfo d)
        {
            return this.OwnerData.GetSkuRule(d.Inv.OWNER_ID, d.Inv.SKU_ID).IS_BULK_GOODS == "Y" || d.IsEA;
        }

        protected override bool IsCurrentGroup(WavePickTaskInfo detail)
        {
            return detail.Mode == WavePickTaskMode.UpOnePieceToBagPickTask;
        }
    }

}
