/*
 * Confirms that the pallet (LPN) on the received lines is registered. Where the pallet already
 * holds stock, it also confirms that some of that stock sits outside zone A3. The first non-empty
 * LPN_ID in Data is the only one checked. An empty LPN or "N/A" skips the check. Both failure
 * cases throw the same BusinessException message.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using System;
using System.Linq;

namespace SCM.WMS7.Service.Common.ReceivingStrategy
{
    public class ReceivingStrategyLpnExistCheck : ReceivingStrategyValidation
    {
        public ReceivingStrategyLpnExistCheck(IWmsWorkContext unity) : base(unity)
        {
            this.unitOfWork = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            this.repo = unity.Resolve<CrudRepositoryBase>();
        }

        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        private CrudRepositoryBase repo;
        public override DTO.Enum.ReceivingStrategy Strategy
        {
            get
            {
                return DTO.Enum.ReceivingStrategy.LpnExistCheck;
            }
        }
        public override void Check()
        {
            if (Data.Count == 0)
            {
                return;
            }
            var lpnObj = Data.FirstOrDefault(c => !string.IsNullOrEmpty(c.LPN_ID));
            string lpnId = lpnObj?.LPN_ID;
            if (string.IsNullOrEmpty(lpnId) || lpnId == "N/A")
            {
                return;
            }
            const string errMsg = "请确保此托盘号录入系统或是否已被立库使用！";
            // The pallet must exist in the lpn table before anything else is checked.
            var lpn = repo.GetQueryableByQuery<lpn>(x => lpnId == x.LPN_ID).Any();
            if (!lpn)
            {
                throw new BusinessException(errMsg);
            }
            var details = repo.GetQueryableByQuery<inv_lot_loc_lpn_case>(x => lpnId == x.LPN_ID).ToList();
            // A pallet with no stock records, or only zero-quantity ones, passes.
            if (!details.Any() || !details.Any(x => x.INV_QTY > 0))
            {
                return;
            }
            var locs = details.Where(x => x.INV_QTY > 0).Select(c => c.LOC).ToList();
            // This passes when at least one location holding stock on the pallet is outside zone
            // A3. For example, stock in two A3 locations throws, but stock in one A3 location and
            // one other location passes.
            var hasRetchLpn = repo.GetQueryableByQuery<location>(x => locs.Contains(x.LOC) && x.ZONE_ID != "A3").Any();
            if (!hasRetchLpn)
                throw new BusinessException(errMsg);

        }
    }
}
