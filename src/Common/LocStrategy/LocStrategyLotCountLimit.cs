/*
 * Caps the number of distinct lots (KEY_LOT) at a location. Lots in inventory, lots cached for
 * pending operations there, and the incoming lot counted as one are combined through
 * CommonMethod.GetDecPlus and compared with MAX_LOT_KINDS_QTY. A blank incoming lot or a
 * non-positive limit skips the check. Exceeding the limit throws BusinessException LocValidate_40.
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
    public class LocStrategyLotCountLimit : LocStrategyValidation
    {
        public LocStrategyLotCountLimit(IWmsWorkContext unity) : base(unity)
        {
        }

        public override void Check()
        {
            // The incoming lot counts as one kind even when it is already in inventory, because it
            // is excluded from both other counts.
            var showQty = 1;//显示等等于传入的 待上架开始
            {
                // A null locStrategyData also returns here through the null-conditional access.
                if (string.IsNullOrWhiteSpace(locStrategyData?.KeyLot) || !IsValid())
                {
                    return;
                }

                //在途的批次 除开当前的批次
                var cacheKeyLots = NowCacheLocStrategyDatas[OperationType].Where(w => w.Loc == locStrategyData.Loc
                && w.KeyLot != locStrategyData?.KeyLot)
                    .Select(s => s.KeyLot).Distinct().ToList();

                //库存的批次 除开当前的批次
                var reKeyLotCount = Invs.Where(w => w.KEY_LOT != locStrategyData?.KeyLot
                && !cacheKeyLots.Contains(w.KEY_LOT))
                    .Select(s => s.KEY_LOT).Distinct().Count();
                // Inventory rows are not filtered for blank lots, so a null or empty KEY_LOT among
                // them counts as one distinct value. Example: inventory lots L1 and L2, cached
                // lots L2 and L3, and incoming L4 give reKeyLotCount 1 and cacheCount 2.
                var cacheCount = cacheKeyLots.Count();

                //计算个数
                var needCheckQty = CommonMethod.GetDecPlus(reKeyLotCount, showQty, cacheCount);

                // A total equal to MAX_LOT_KINDS_QTY passes.
                if (needCheckQty > locModel.MAX_LOT_KINDS_QTY)
                {
                    throw new BusinessException(string.Format("{0}:{1}," +
                                                              "{2}{3}{4}," +
                                                              "{5}:{6}," +
                                                              "{7}:{8}," +
                                                              "{9}:{10}"
                        , C.R("LOC"), locModel.LOC,
                        C.R("CHECK"), C.R("MAX_LOT_KINDS_QTY"), C.R("失败"),
                        C.R("INV_QTY"), reKeyLotCount,
                        C.R("INTRANSIT_QUANTITY"), cacheCount,
                        C.R("CHECK_QTY"), needCheckQty)
                        , "LocValidate_40");
                }
            }
        }

        /// <summary>
        /// A MAX_LOT_KINDS_QTY of zero or less means the location has no lot-kind limit.
        /// </summary>
        private bool IsValid()
        {
            if (locModel != null && locModel.MAX_LOT_KINDS_QTY > 0)
            {
                return true;
            }
            return false;
        }
    }
}
