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
