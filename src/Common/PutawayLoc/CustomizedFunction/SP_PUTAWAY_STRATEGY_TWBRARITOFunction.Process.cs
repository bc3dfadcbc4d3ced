/*
 * Occupies the put-away location named on the task detail when the pallet's SKU has a fence code
 * whose LPN-type system code detail has a non-empty SCD_UDF1. The options must be set through
 * SetCustomizedProcOptions before Process is called, since every check reads the put-away task
 * detail held there. A missing LPN, a missing fence code or an empty SCD_UDF1 ends Process without
 * any change, and only the occupying branch commits.
 */
using SCM.WMS7.DTO.Other.Options;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.CustomsDeclaration;
using Zensalor.Framework;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.PutawayLoc.CustomizedFunction
{
    /// <summary>
    /// 上架策略
    /// </summary>
    public class SP_PUTAWAY_STRATEGY_TWBRARITOFunction : CustomizedBase, ICustomizedProc
    {
        private CustomizedProcOptions _options;
        private TBraritoService _tBraritoService;
        private UnitOfWork<scmwmsContext> _unitOfWork;

        /// <summary>
        /// The service and unit of work are resolved from the context once, at construction.
        /// </summary>
        public SP_PUTAWAY_STRATEGY_TWBRARITOFunction(IWmsWorkContext unity) : base(unity)
        {
            _tBraritoService = _unity.Resolve<TBraritoService>();
            _unitOfWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
        }

        public void Process()
        {
            //托盘为空直接返回
            if (CommonMethod.CheckIsNull(_options.PutawayTaskDetail.LPN_ID))
            {
                return;
            }

            // 获取货品
            var skuItem = _repo.Get<v_sku_list>(p => p.OWNER_ID == _options.PutawayTaskDetail.OWNER_ID && p.SKU_ID == _options.PutawayTaskDetail.SKU_ID);

            // 网围码不为空则继续处理
            if (!string.IsNullOrEmpty(skuItem?.FENCE_PSC))
            {
                // 获取系统代码明细
                SysCodeSetting lpnTypeCode = new SysCodeSetting(SysCodeSetting.LPN_TYPE, _unity);
                // 获取还箱类型
                var isConvertToten = lpnTypeCode.GetDetail(skuItem?.FENCE_PSC)?.SCD_UDF1;
                //若还箱为空则退出
                if (string.IsNullOrEmpty(isConvertToten))
                {
                    return;
                }

                // 占用货位
                _tBraritoService.OccupyFreeLoc(
                    // 上架明细
                    _options.PutawayTaskDetail.LOC,
                    // 货主
                    _options.PutawayTaskDetail.OWNER_ID,
                    // SKU_ID
                    _options.PutawayTaskDetail.SKU_ID,
                    //不做比对
                    true);

                // Persists the occupation; none of the early returns reach this commit.
                _unitOfWork.Commit();
            }
        }

        public void SetCustomizedProcOptions(CustomizedProcOptions customizedProcOptions)
        {
            _options = customizedProcOptions;
        }
    }
}
