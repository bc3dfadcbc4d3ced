/*
 * Limits how many distinct cases a location may hold. Cases in inventory, cases cached for pending
 * operations at the same location, and the incoming case counted as one are combined through
 * CommonMethod.GetDecPlus and compared with MAX_CASE_QTY. Requests without a case id, or locations
 * without a positive case limit, are skipped. A breach throws BusinessException LocValidate_90.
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
    public class LocStrategyCaseCountLimit : LocStrategyValidation
    {
        public LocStrategyCaseCountLimit(IWmsWorkContext unity) : base(unity)
        {
        }

        public override void Check()
        {
            // The incoming case always counts as exactly one, whatever quantity it carries.
            var showQty = 1;//显示等等于传入的 待上架开始
            {
                if (!IsValid())
                {
                    return;
                }

                // Without a case id the request adds no case, so there is nothing to count.
                if (locStrategyData == null || CommonMethod.CheckIsNull(locStrategyData.CaseId))
                {
                    return;
                }

                // Distinct cached case ids at this location, leaving out the incoming case.
                var cacheCaseIds = NowCacheLocStrategyDatas[OperationType]
                    .Where(w => w.Loc == locStrategyData.Loc
                    && w.CaseId != locStrategyData?.CaseId)
                    .Select(s => s.CaseId).Distinct().ToList();
                // Counts distinct inventory cases, skipping blank ids, ids that
                // CommonMethod.IsNullStr flags, the incoming case and any case already in the
                // cached list, so each case is counted once. Example: inventory cases A and B,
                // cached cases B and C, and incoming D give reCaseCount 1 (only A) and cacheCount
                // 2.
                var reCaseCount = Invs.Where(p => !string.IsNullOrWhiteSpace(p.CASE_ID) &&
                                                          !CommonMethod.IsNullStr(p.CASE_ID) &&
                                                          p.CASE_ID != locStrategyData?.CaseId &&
                                                          !cacheCaseIds.Contains(p.CASE_ID)).Select(p => p.CASE_ID).Distinct().Count();
                var cacheCount = cacheCaseIds.Count();
                var needCheckQty = CommonMethod.GetDecPlus(reCaseCount, showQty, cacheCount);

                // A total equal to MAX_CASE_QTY passes; only a larger one throws.
                if (needCheckQty > locModel.MAX_CASE_QTY)
                {
                    throw new BusinessException(string.Format("{0}:{1}," +
                                                              "{2}{3}{4}," +
                                                              "{5}:{6}," +
                                                              "{7}:{8}," +
                                                              "{9}:{10}"
                        , C.R("LOC"), locModel.LOC,
                        C.R("CHECK"), C.R("MAX_CASE_QTY"), C.R("失败"),
                        C.R("INV_QTY"), reCaseCount,
                        C.R("INTRANSIT_QUANTITY"), cacheCount,
                        C.R("CHECK_QTY"), needCheckQty)
                        , "LocValidate_90");
                }
            }
        }

        /// <summary>
        /// A MAX_CASE_QTY of zero or less means the location has no case limit.
        /// </summary>
        private bool IsValid()
        {
            if (locModel != null && locModel.MAX_CASE_QTY > 0)
            {
                return true;
            }
            return false;
        }
    }
}
