using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.Customized.VALBETO
{
    public partial class DpsMoveOneCaseToPieceLocProcessor
    {
        public DpsMoveOneCaseToPieceLocProcessor(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.crud = unity.Resolve<CrudRepositoryBase>();
        }

        /// <summary>
        /// 配货区批次库存: the target pick's lot on the piece location (the first row); its available qty
        /// (all rows of the lot there) is what GetDpsUsedInvQty / UseDpsUsedInvQty hand out.
        /// </summary>
        private vinventory DpsLotInv
        {
            get
            {
                if (this.dpsUsedInv == null)
                {
                    var invs = this.crud.GetByQuery<vinventory>(n => n.OWNER_ID == this.DpsPick.OWNER_ID && n.SKU_ID == this.DpsPick.SKU_ID
                        && n.LOT == this.DpsPick.LOT && n.LOC == this.PieceLoc.LOC && n.AVAILABLE_QTY > 0);
                    this.dpsUsedInv = invs.FirstOrDefault();
                    this.dpsUsedInvSurplusQty = invs.Sum(n => n.AVAILABLE_QTY ?? 0);
                }
                return this.dpsUsedInv;
            }
        }

        /// <summary>
        /// 移动箱规: the case level ("3", as SkuPackService.CasePack) of the target pick's pack.
        /// </summary>
        private void InitMovePackDetail()
        {
            this.movePackLevel = "3";
            this.MovePackDetail = this.crud.Get<pack_detail>(n => n.PACK_ID == this.DpsPick.PACK_ID && n.PACK_LEVEL == this.movePackLevel);
        }

        /// <summary>
        /// The next page (MaxPageSize) of open picks of other orders on the same owner, SKU and source location as
        /// the target pick, in order id order, leaving out the picks generated for the DPS move; null when no
        /// page is left.
        /// </summary>
        private List<shipping_pick_detail> GetNextPicks()
        {
            if (this.isOrderOver)
            {
                return null;
            }
            if (this.pageInfo == null)
            {
                this.pageInfo = new PageInfo { CurrentPage = 1, PageSize = MaxPageSize };
            }
            var picks = this.crud.GetQueryableByQuery<shipping_pick_detail>(n => n.ORDER_STATUS_SC == OrderStatus.New && n.OWNER_ID == this.DpsPick.OWNER_ID
                    && n.SKU_ID == this.DpsPick.SKU_ID && n.LOC == this.DpsPick.LOC && n.SHIPPING_ORDER_ID != this.DpsPick.SHIPPING_ORDER_ID)
                .OrderBy(n => n.SHIPPING_ORDER_ID).ThenBy(n => n.PICK_ID)
                .Skip((this.pageInfo.CurrentPage - 1) * this.pageInfo.PageSize).Take(this.pageInfo.PageSize).ToList();
            this.pageInfo.CurrentPage++;
            if (picks.Count == 0)
            {
                this.isOrderOver = true;
                return null;
            }
            return picks.Where(n => !this.IsNextExpectPick(n)).ToList();
        }
    }
}
