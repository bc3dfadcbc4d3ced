/*
 * Stops a receipt that would put more distinct cases on a pallet (LPN) than its pack allows. The
 * limit is pallet TI times HI from pack detail "4". The count combines cases already in stock on
 * that LPN and location, cases in receipt history, and the cases in this batch. The check is
 * skipped when there is no data, the LPN is blank, no limit is found, or the LPN already holds
 * another owner's or SKU's stock. The first record supplies the LPN, location, pack, owner and SKU
 * for the whole batch.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.ReceivingStrategy
{
    public class ReceivingStrategyLpnCaseMax : ReceivingStrategyValidation
    {
        UnitOfWorkWrap<scmwmsContext> unitOfWork;
        ISkuPackService skuPackService;
        public ReceivingStrategyLpnCaseMax(IWmsWorkContext unity)
            : base(unity)
        {
            unitOfWork = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            skuPackService = unity.Resolve<ISkuPackService>();
        }

        public override DTO.Enum.ReceivingStrategy Strategy => DTO.Enum.ReceivingStrategy.LpnCaseMax;

        public override void Check()
        {
            if (Data.Count == 0)
            {
                return;
            }

            if (string.IsNullOrEmpty(Data.First().LPN_ID.GetRealString()))
            {
                return;
            }

            //根据包装明细获取该托盘最大箱数
            var max = this.GetLpnMaxCaseQty();
            // A missing pack detail or unset TI/HI gives 0 or less, which turns the limit off.
            if (max <= 0)
            {
                return;
            }

            //判断托盘是否已经有其它货品明细
            if (IsLpnIncludeOtherSku())
            {
                return;
            }
            //获取已收明细的箱号
            var revCases = this.GetReceivedCases();
            //获取本次需收明细的箱号
            revCases.AddRange(Data.Select(n => n.CASE_ID));
            // Distinct keeps a case that appears in several sources from counting twice. For
            // example, TI 4 and HI 3 give a max of 12, so 10 existing cases plus 3 new ones (13)
            // throw.
            if (revCases.Distinct().Count() > max)
            {
                throw new BusinessException(string.Format("托盘{0}收货箱数超过该托盘最大箱数[{1}]限制", Data.First().LPN_ID, max));
            }
        }

        private decimal GetLpnMaxCaseQty()
        {
            var packId = Data.First().PACK_ID;


            //重新初始化包装单位
            skuPackService.Init(packId);

            //获取包装明细 默认按箱入库
            var pd = skuPackService.GetPackDetail("4");
            // With no pack detail, 0 is returned, which tells Check to skip the limit.
            if (pd == null)
            {
                return 0;
            }
            else
            {
                // A null TI or HI becomes 0, so the product is 0 and no limit applies.
                return pd.PALLET_TI.GetValueOrDefault() * pd.PALLET_HI.GetValueOrDefault();
            }
        }

        private bool IsLpnIncludeOtherSku()
        {
            var receiptDetail = Data.First();
            // Matches stock on the same LPN and location with positive quantity where the owner or
            // the SKU differs.
            return aiou.GetQueryableByQuery<inv_lot_loc_lpn_case>(n => n.LPN_ID == receiptDetail.LPN_ID && n.LOC == receiptDetail.LOC && n.INV_QTY > 0 && (n.OWNER_ID != receiptDetail.OWNER_ID || n.SKU_ID != receiptDetail.SKU_ID), false).Any();
        }

        private List<string> GetReceivedCases()
        {
            var content = this.Data.First();
            var items = new List<string>();
            // Inventory cases are deduplicated here. History cases are not, and Check's Distinct
            // collapses them.
            items.AddRange(aiou.GetQueryableByQuery<inv_lot_loc_lpn_case>(n => n.LPN_ID == content.LPN_ID && n.LOC == content.LOC && n.INV_QTY > 0, false).Select(n => n.CASE_ID).Distinct().ToList());
            items.AddRange(unitOfWork.GetByQuery<receipt_detail_history>(n => n.LPN_ID == content.LPN_ID && n.LOC == content.LOC, this.Data).Select(n => n.CASE_ID).ToList());
            return items;
        }
    }


}
