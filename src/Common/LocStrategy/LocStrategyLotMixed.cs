/*
 * Forbids mixing lots at a location. If any inventory row, or any cached pending entry at the same
 * location, carries a KEY_LOT different from the incoming lot, Check throws BusinessException
 * LocValidate_20. No configurable limit applies, and a blank incoming lot skips the check.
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
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.LocStrategy
{
    public class LocStrategyLotMixed : LocStrategyValidation
    {
        public LocStrategyLotMixed(IWmsWorkContext unity) : base(unity)
        {
        }

        public override void Check()
        {
            if (string.IsNullOrWhiteSpace(locStrategyData?.KeyLot))
            {
                return;
            }

            // Inventory rows are compared without a location filter, while cached entries are
            // limited to the incoming location; a differing lot in either source is enough to
            // fail.
            if (Invs.Any(a => a.KEY_LOT != locStrategyData.KeyLot) || NowCacheLocStrategyDatas[OperationType].Any(a => a.Loc == locStrategyData.Loc && a.KeyLot != locStrategyData.KeyLot))
            {
                // Either lot shown in the message can be null when only the other source holds a
                // different lot.
                throw new BusinessException(
                    string.Format("{0}:{1},{2},{3}:{4},{5}:{6}",
                    C.R("LOC"), locModel.LOC,
                    C.R("Processor_DetailProcessor_000019"),
                    C.R("库存批次"), Invs.FirstOrDefault(a => a.KEY_LOT != locStrategyData.KeyLot)?.KEY_LOT,
                    C.R("在途批次"), NowCacheLocStrategyDatas[OperationType].FirstOrDefault(a => a.Loc == locStrategyData.Loc && a.KeyLot != locStrategyData.KeyLot)?.KeyLot)
                    , "LocValidate_20");
            }
        }
    }
}
