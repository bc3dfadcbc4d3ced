/*
 * Occupies the putaway detail's location for its owner and SKU through TBraritoService and
 * commits. It does so only if the detail has an LPN, the SKU view row has a FENCE_PSC, and the
 * LPN_TYPE code setting for that value has SCD_UDF1 set. Process reads its input from _options, so
 * SetCustomizedProcOptions has to run first.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Other.Options;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.CustomsDeclaration;

namespace SCM.WMS7.Service.Common.PutawayLoc.CustomizedFunction
{
    public class SP_PUTAWAY_STRATEGY_TWBRARITOFunction : CustomizedBase, ICustomizedProc
    {
        private CustomizedProcOptions _options;
        private TBraritoService _tBraritoService;
        private UnitOfWork<scmwmsContext> _unitOfWork;

        public void Process()
        {
            // 整托,不做处理
            if (CommonMethod.CheckIsNull(_options.PutawayTaskDetail.LPN_ID))
            {
                return;
            }

            var tSkuInfo = _repo.Get<v_sku_list>(p =>
                p.OWNER_ID == _options.PutawayTaskDetail.OWNER_ID && p.SKU_ID == _options.PutawayTaskDetail.SKU_ID);

            // The SKU's FENCE_PSC selects the LPN_TYPE code detail below; with no view row or an
            // empty value, nothing is done.
            if (string.IsNullOrEmpty(tSkuInfo?.FENCE_PSC))
            {
                return;
            }
            SysCodeSetting setting = new SysCodeSetting(SysCodeSetting.LPN_TYPE, _unity);
            if (string.IsNullOrEmpty(setting.GetDetail(tSkuInfo?.FENCE_PSC)?.SCD_UDF1))
            {
                return;
            }
            
            _tBraritoService.OccupyFreeLoc(_options.PutawayTaskDetail.LOC, _options.PutawayTaskDetail.OWNER_ID,_options.PutawayTaskDetail.SKU_ID,true);
            // The occupation is committed immediately within this step.
            _unitOfWork.Commit(true);
        }

        public void SetCustomizedProcOptions(CustomizedProcOptions customizedProcOptions)
        {
            _options = customizedProcOptions;
        }
    }
}
