/*
 * After a move by SKU has produced pick details, this records a quantity on the move itself. Init
 * stores the owner, SKU, source location and quantity, and Exceute writes the figure returned by
 * GetSurplusInvAqty into the move's MOVE_UDF3.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    public partial class MoveBySkuAdditionalProcess : IDataProcessor<inv_move_pick_detail>
    {
        protected UnitOfWorkWrap<scmwmsContext> unitofWorkWrap;

        private CrudRepositoryBase repo;
        private IWmsWorkContext unity;

        private string ownerid;
        private string skuid;
        private string fromloc;
        private decimal qty;

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="ownerid">货主</param>
        /// <param name="skuid">商品</param>
        /// <param name="fromInv">来源库存</param>
        /// <param name="qty">移动数量</param>
        public void Init(string ownerid, string skuid, InvKey fromInv, decimal qty)
        {
            this.ownerid = ownerid;
            this.skuid = skuid;
            this.fromloc = fromInv.LOC;
            this.qty = qty;
        }

        /// <summary>
        /// 执行
        /// </summary>
        public void Exceute(List<inv_move_pick_detail> data)
        {
            
            // An empty list means there is nothing to record.
            if (data.Count == 0)
            {
                return;
            }
            // Only the first detail's MOVE_ID selects the move, and a move that cannot be found
            // ends the call quietly.
            var move = GetMove(data.First().MOVE_ID);
            if (move == null)
            {
                return;
            }
            var skuStockupQty = GetSurplusInvAqty();
            UpdateMove(move, skuStockupQty);
        }

        
        private void UpdateMove(inv_move move,  decimal qty)
        {
            // The quantity is stored as text in a user-defined field and saved through the shared
            // repository.
            move.MOVE_UDF3 = qty.ToString();
            repo.Update(move);            
        }
    }
}
