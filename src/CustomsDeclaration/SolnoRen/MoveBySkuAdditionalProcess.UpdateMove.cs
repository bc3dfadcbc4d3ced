/*
 * After the move-pick details are built, this code finds the move they belong to and records in
 * its MOVE_UDF3 field how much stock would remain at the source location after the move. It reads
 * the move from the temporary-insert store using the first detail's MOVE_ID. Init must run before
 * Exceute because the stock filter uses the owner, SKU, location and quantity set there.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    public partial class MoveBySkuAdditionalProcess : IDataProcessor<inv_move_pick_detail>
    {
        protected UnitOfWorkWrap<scmwmsContext> unitofWorkWrap;
        CrudRepositoryBase repo;
        IWmsWorkContext unity;
        string ownerid;
        string skuid;
        string fromloc;
        decimal qty;

        public MoveBySkuAdditionalProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
            repo = unity.Resolve<CrudRepositoryBase>();
            unitofWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
        }

        public void Init(string ownerid, string skuid, InvKey fromInv, decimal qty)
        {
            this.ownerid = ownerid;
            this.skuid = skuid;
            this.fromloc = fromInv.LOC;
            this.qty = qty;
        }

        /// <summary>
        /// Returns without any change when the list is empty or when no move has that id. Only the
        /// first detail's MOVE_ID is used for the whole list.
        /// </summary>
        public void Exceute(List<inv_move_pick_detail> data)
        {
            if (data.Count == 0)
                return;

            var move = GetMove(data.First().MOVE_ID);

            if (move == null)
                return;

            UpdateMove(move, GetSurplusInvAqty());
        }

        private void UpdateMove(inv_move move, decimal qty)
        {
            // Stores the remaining quantity as text. For example, 30 available minus a move qty of
            // 12 gives "18". The value goes negative when the move qty is larger than the stock.
            move.MOVE_UDF3 = qty.ToString();
            repo.Update(move);
        }

        private decimal GetSurplusInvAqty()
        {
            // Adds up AVAILABLE_QTY over the rows at the source location that have a positive
            // INV_QTY and an LPN other than empty, "N/A" or null. A null sum, such as one over no
            // rows, counts as 0.
            return (repo.GetQueryableByQuery<vinventory>(a => a.OWNER_ID == ownerid && a.SKU_ID == skuid && a.LOC == fromloc &&
                    a.INV_QTY > 0 && !new List<string>() { "", "N/A", null }.Contains(a.LPN_ID)
            ).Sum(a => a.AVAILABLE_QTY) ?? 0) - qty;
        }

        private inv_move GetMove(string id)
        {
            // Reads through the ITemporaryInsertData<inv_move> resolved from the unit of work's
            // container, not through repo.
            return unitofWorkWrap.IocContext
                .Resolve<ITemporaryInsertData<inv_move>>()
                    .Query(a => a.MOVE_ID == id).FirstOrDefault();
        }
    }
}
