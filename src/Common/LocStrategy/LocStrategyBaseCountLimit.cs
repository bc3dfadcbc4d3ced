/*
 * Rejects a putaway when a location's quantity would exceed its MAX_QTY. The figure checked is
 * stock already in inventory, the incoming quantity and quantities cached for pending operations
 * at the same location, combined through CommonMethod.GetDecPlus. Check reads base-class state
 * (locModel, locStrategyData, Invs, and NowCacheLocStrategyDatas keyed by OperationType). It
 * reports failure only by throwing BusinessException with code LocValidate_100.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Logistics;
using Quantum.FrameWorkCore.Repository;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.PO;
using SCM.WMS7.DTO.PO.UpperMachine;
using SCM.WMS7.Model.DataBase;
using SCM.WMS7.Model.DataBase.Replenishment;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Resource;
using SCM.WMS7.Service.Implements.Non_automatedSystem;
using SCM.WMS7.Service.Import;
using SCM.WMS7.Service.Publish;
using SCM.WMS7.Service.WebApi;
using System;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.LocStrategy
{
    public class LocStrategyBaseCountLimit : LocStrategyValidation
    {
        public LocStrategyBaseCountLimit(IWmsWorkContext unity) : base(unity)
        {
        }

        public override void Check()
        {
            // A missing location, or a MAX_QTY of zero or less, means the location has no quantity
            // limit, so nothing is checked.
            if (!IsValid())
            {
                return;
            }

            // A missing request or a non-positive incoming quantity cannot push the location over
            // its limit.
            if (locStrategyData == null || locStrategyData.Qty <= 0)
            {
                return;
            }

            // Cached entries at the same location whose LpnId and CaseId both differ from the
            // incoming ones; inventory rows matching their keys are dropped below, so stock
            // already counted in the cache is not summed twice.
            var cacheKeyDatas = NowCacheLocStrategyDatas[OperationType].Where(w => w.Loc == locStrategyData.Loc && w.LpnId != locStrategyData.LpnId && w.CaseId != locStrategyData.CaseId)
               .Select(s => new ew<string, string>(s.LpnId, s.CaseId)).ToList();

            var reInvQty = Invs.Where(w => !cacheKeyDatas.Contains(new ew<string, string>(w.LPN_ID, w.CASE_ID)))
                .Sum(s => s.INV_QTY);
            // Unlike the key list above, this sums every cached entry at the location, including
            // ones that share the incoming LPN or case.
            var caceheQty = NowCacheLocStrategyDatas[OperationType].Where(w => w.Loc == locStrategyData.Loc)
                .Sum(s => s.Qty);

            var needCheckQty = CommonMethod.GetDecPlus(reInvQty, locStrategyData.Qty, caceheQty);

            // A total equal to MAX_QTY passes; only a strictly larger figure fails.
            if (needCheckQty > locModel.MAX_QTY)
            {
                // The message lists the location, stored quantity, in-flight quantity and checked
                // total, with each label localized through C.R.
                throw new BusinessException(string.Format("{0}:{1}," +
                                                          "{2}{3}{4}," +
                                                          "{5}:{6}," +
                                                          "{7}:{8}," +
                                                          "{9}:{10}"
                    , C.R("LOC"), locModel.LOC,
                    C.R("CHECK"), C.R("MAX_QTY"), C.R("失败"),
                    C.R("INV_QTY"), reInvQty,
                    C.R("INTRANSIT_QUANTITY"), caceheQty,
                    C.R("CHECK_QTY"), needCheckQty)
                    , "LocValidate_100");
            }
        }

        private bool IsValid()
        {
            if (locModel != null && locModel.MAX_QTY > 0)
            {
                return true;
            }
            return false;
        }
    }
}
