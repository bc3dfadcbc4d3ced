/*
 * Occupies the putaway detail's location through TBraritoService for its owner and SKU and commits
 * at once. This only happens when the detail has an LPN, the SKU view row has a FENCE_PSC, and
 * that code's LPN_TYPE setting has SCD_UDF1 filled in. SetCustomizedProcOptions must be called
 * before Process, because Process reads everything from _options.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.DTO.Other.Options;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.CustomsDeclaration;

namespace SCM.WMS7.Service.Common.PutawayLoc.CustomizedFunction
{
    public class SP_PUTAWAY_STRATEGY_JALVAVIAFunction : CustomizedBase, ICustomizedProc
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

            // FENCE_PSC is the code key in the LPN_TYPE setting; with no view row or an empty
            // value, processing ends.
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
            // Committed right away so the occupation is stored by this step itself.
            _unitOfWork.Commit(true);
        }

        public void SetCustomizedProcOptions(CustomizedProcOptions customizedProcOptions)
        {
            _options = customizedProcOptions;
        }
    }
}
