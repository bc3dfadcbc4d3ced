/*
 * Confirms a pending inventory move by taking the first new detail of the move order and checking
 * that the target location exists. It also checks that the detail's source holds enough available
 * stock, then writes the target location and quantity onto that cached detail. Exceute runs its
 * steps in a fixed order, each reading fields the one before it set, and every check throws before
 * any detail value changes. The list overload of Exceute only sets the move order's reason code.
 * Both overloads read the move id, so Init must be called first.
 */
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;

namespace SCM.WMS7.Service.CustomsDeclaration.TALNEDOR
{
    using DTO.Enum;
    using Quantum.FrameWorkCore.ExceptionEx;
    using SCM.WMS7.Model.Models;
    using System.Collections.Generic;
    using System.Linq;

    public partial class MoveConfirmDataProcess : ICommandProcessor, IDataProcessor<inv_move_pick_detail>
    {
        private CacheInvMoveRelatedData relatedData;
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo;
        private Quantum.Framework.IWmsWorkContext unity;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public MoveConfirmDataProcess(Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo, Quantum.Framework.IWmsWorkContext unity)
        {
            this.repo = repo;
            this.unity = unity;
            // The move cache comes from the container; SetDetails and the list overload register
            // the move id with it before reading.
            this.relatedData = unity.Resolve<CacheInvMoveRelatedData>();
        }
        private string id;
        private decimal qty;
        private string toLoc;

        public void Init(string id, decimal qty, string toLoc)
        {
            this.id = id;
            this.qty = qty;
            this.toLoc = toLoc;
        }

        public void Exceute()
        {
            // SetDetails must precede SetInvs, which reads the chosen detail; SetInvs falls back
            // to an empty list when no detail is found, so CheckDetail reports the missing detail
            // instead of a null reference.
            SetDetails();
            SetInvs();
            SetTolocation();
            Validation();
            GenerateDetails();
        }

        private void SetDetails()
        {
            relatedData.Register(id);
            // Only details still in New status qualify, and a single call confirms only the first
            // of them.
            detail = relatedData.GetDetails(q => q.MOVE_STATUS_SC == InvMoveStatus.New).FirstOrDefault();
        }


        inv_move_detail detail;
        private List<vinventory> invs;
        private location location;

        private void GenerateDetails()
        {
            // These writes change the detail held by the move cache; nothing in this class saves
            // it.
            detail.TO_LOC = toLoc;
            detail.MOVE_QTY = qty;
        }

        /// <summary>
        /// Stays null until SetDetails has found a detail.
        /// </summary>
        public string SkuId => detail?.SKU_ID;

        public void Exceute(List<inv_move_pick_detail> data)
        {
            relatedData.Register(id);
            // The reason code is set on the order of the move id registered just above.
            relatedData.GetOrder().MOVE_REASON_SC = "30";
        }

        private void Validation()
        {
            CheckDetail();
            CheckLoc();
            CheckInv();
        }

        private void SetTolocation()
        {
            location = repo.Get<location>(a => a.LOC == toLoc);
        }

        private void CheckLoc()
        {
            if (location == null)
            {
                throw new BusinessException("未查询到货位:" + toLoc + "信息");
            }
        }

        private void CheckDetail()
        {
            if (detail == null)
            {
                throw new BusinessException(id + "未查询到移动明细");
            }
        }

        private void CheckInv()
        {
            // The check sums all matching rows: for qty 10, rows with 6 and 3 available (9 in
            // total) fail.
            if (invs.Sum(a => a.AVAILABLE_QTY) < qty)
            {
                throw new BusinessException("可用库存不足");
            }
        }

   

        /// <summary>
        /// The available stock at the detail's source: same owner, SKU and location, and the same
        /// lot and pallet where the detail gives them.
        /// </summary>
        private void SetInvs()
        {
            if (detail == null)
            {
                invs = new List<vinventory>();
                return;
            }
            var lot = detail.LOT;
            var lpnId = detail.LPN_ID;
            var anyLot = string.IsNullOrEmpty(lot);
            var anyLpn = string.IsNullOrEmpty(lpnId);
            invs = repo.GetByQuery<vinventory>(a => a.OWNER_ID == detail.OWNER_ID && a.SKU_ID == detail.SKU_ID && a.LOC == detail.LOC
                && (anyLot || a.LOT == lot) && (anyLpn || a.LPN_ID == lpnId) && a.AVAILABLE_QTY > 0);
        }
    }
}
