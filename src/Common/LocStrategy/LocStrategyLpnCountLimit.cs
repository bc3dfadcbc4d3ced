/*
 * Limits how many distinct LPNs a location may hold. LPNs in inventory, LPNs cached for pending
 * operations at the same location, and the incoming LPN counted as one are combined through
 * CommonMethod.GetDecPlus and compared with MAX_LPN_QTY. A missing LPN id or a non-positive limit
 * skips the check. A breach throws BusinessException LocValidate_80.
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
    public class LocStrategyLpnCountLimit : LocStrategyValidation
    {
        public LocStrategyLpnCountLimit(IWmsWorkContext unity) : base(unity)
        {
        }

        public override void Check()
        {
            // The incoming LPN counts as one regardless of how much it carries.
            var showQty = 1;//显示等等于传入的 待上架开始
            {
                // The id test runs first, and a null locStrategyData also returns here through the
                // null-conditional access.
                if (CommonMethod.CheckIsNull(locStrategyData?.LpnId) || !IsValid())
                {
                    return;
                }

                // Distinct cached LPN ids at this location, leaving out the incoming LPN.
                var cacheLpnIds = NowCacheLocStrategyDatas[OperationType].Where(w => w.Loc == locStrategyData.Loc
                && w.LpnId != locStrategyData?.LpnId)
                    .Select(s => s.LpnId).Distinct().ToList();
                // Counts distinct inventory LPNs, skipping blank ids, ids that
                // CommonMethod.IsNullStr flags, the incoming LPN and any LPN already cached, so no
                // LPN is counted twice. Example: inventory P1 and P2, cached P2 and P3, and
                // incoming P4 give reLpnCount 1 and cacheCount 2.
                var reLpnCount = Invs.Where(p => !string.IsNullOrWhiteSpace(p.LPN_ID) &&
                                                          !CommonMethod.IsNullStr(p.LPN_ID) &&
                                                          p.LPN_ID != locStrategyData?.LpnId &&
                                                          !cacheLpnIds.Contains(p.LPN_ID))
                    .Select(p => p.LPN_ID).Distinct().Count();
                var cacheCount = cacheLpnIds.Count();
                var needCheckQty = CommonMethod.GetDecPlus(reLpnCount, showQty, cacheCount);

                // A total equal to MAX_LPN_QTY passes.
                if (needCheckQty > locModel.MAX_LPN_QTY)
                {
                    throw new BusinessException(string.Format("{0}:{1}," +
                                                              "{2}{3}{4}," +
                                                              "{5}:{6}," +
                                                              "{7}:{8}," +
                                                              "{9}:{10}"
                        , C.R("LOC"), locModel.LOC,
                        C.R("CHECK"), C.R("MAX_LPN_QTY"), C.R("失败"),
                        C.R("INV_QTY"), reLpnCount,
                        C.R("INTRANSIT_QUANTITY"), cacheCount,
                        C.R("CHECK_QTY"), needCheckQty)
                        , "LocValidate_80");
                }
            }
        }

        /// <summary>
        /// A MAX_LPN_QTY of zero or less means the location has no LPN limit.
        /// </summary>
        private bool IsValid()
        {
            if (locModel != null && locModel.MAX_LPN_QTY > 0)
            {
                return true;
            }
            return false;
        }
    }
}
