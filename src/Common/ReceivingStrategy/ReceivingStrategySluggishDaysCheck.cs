using Autofac;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Inbound;
namespace SCM.WMS7.Service.Common.ReceivingStrategy
{
    /// <summary>
    /// 滞销日期校验
    /// </summary>
    public partial class ReceivingStrategySluggishDaysCheck : ReceivingStrategyValidation
    {
        public ReceivingStrategySluggishDaysCheck(IWmsWorkContext unity) : base(unity)
        {
            this._crudRepository = unity.Resolve<CrudRepositoryBase>();
        }

        CrudRepositoryBase _crudRepository;

        public override SCM.WMS7.DTO.Enum.ReceivingStrategy Strategy => SCM.WMS7.DTO.Enum.ReceivingStrategy.SluggishDaysCheck;

        /// <summary>
        /// Receiving is refused while the owner holds stock of the SKU that has become sluggish
        /// (inventory days at or over the SKU rule's sluggish days). SKUs whose rule sets no
        /// sluggish days are not checked.
        /// </summary>
        public override void Check()
        {
            if (Rule == null || SkuRule == null || !(SkuRule.SLUGGISH_DAYS > 0))
            {
                return;
            }
            var first = Data.First();
            var invs = _crudRepository.GetQueryableByQuery<vinv_lot_loc_lpn>(n => n.OWNER_ID == first.OWNER_ID && n.SKU_ID == first.SKU_ID && n.INV_QTY > 0, false).ToList();
            if (invs.Any(IsHaveVaildComDay))
            {
                throw new BusinessException(string.Format("货品{0}存在滞销库存(库存天数>={1}),不允许收货", first.SKU_ID, SkuRule.SLUGGISH_DAYS));
            }
        }

        /// <summary>
        /// 滞销期校验
        /// </summary>
        private bool IsHaveVaildComDay(vinv_lot_loc_lpn inv)
        {
            // Stock counts as sluggish once its inventory days reach the SKU rule threshold. Equal
            // counts: 90 days against a limit of 90 passes.
            return inv.INV_DAYS >= SkuRule.SLUGGISH_DAYS;
        }
    }
}
