/*
 * Handles picking against outbound stockup details, splitting stock from one LPN onto another, and
 * filling wave template names on shipping order query rows. StockupPick and SplitLpn follow the
 * same pattern. Each first builds a dynamic query on owner, SKU, location and LPN. It then checks
 * that the requested quantity fits the available inventory. Finally it spreads that quantity over
 * the matched rows before passing them to a separate stockup confirm service or inventory move
 * service.
 */
using System.Data;
using System;
using System.Collections.Generic;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx.CrudSplitDbService;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.SharedDbContext;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI;
using WmsAutoMapper;
using System.Linq;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Contract.ProBase.IService;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.CustomsDeclaration.SYVITIX;
using Quantum.Framework.WebApp;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;


namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 备货单明细服务实现
    /// </summary>
    public partial class SYVITIXService : BaseService, ICBDService, IAppService
    {
        /// <summary>
        /// Throws when the order line has no stockup detail, when the available quantity at
        /// loc/lpnId is too small, when no open detail exists, or when pickedQty exceeds the
        /// outstanding stockup quantity. Only after all three checks pass is any confirmation made.
        /// </summary>
        public void StockupPick(string shippingOrderId, string loc, string lpnId, decimal lineId, string toLoc, decimal pickedQty)
        {
            var shippingStockupDetail = _repo.Get<shipping_stockup_detail>(p => p.SHIPPING_ORDER_ID == shippingOrderId && p.LINE_ID == lineId).CheckExists(Tips.出库单备货明细不存在);
            var stockupDetail = new QueryModel
            {
                Items =
                {
                 new ConditionItem("OWNER_ID",QueryMethod.EqualTo,shippingStockupDetail.OWNER_ID),
                 new ConditionItem("SKU_ID",QueryMethod.EqualTo,shippingStockupDetail.SKU_ID),
                 new ConditionItem("LOC",QueryMethod.EqualTo,loc),
                 new ConditionItem("LPN_ID",QueryMethod.EqualTo,lpnId)
                }
            };

            //Step 检查库存是否满足本次要求拣货的数量
            var availableInvList = _repo.GetQueryableByQuery<vinventory_std>(c => c.AVAILABLE_QTY > 0).Where(stockupDetail).OrderBy(p => p.SKU_ID).ToList();
            // Only rows with AVAILABLE_QTY above zero are summed, so the .Value read cannot hit a
            // null.
            CheckQty(pickedQty, availableInvList.Sum(p => p.AVAILABLE_QTY.Value), tips: "拣货");
            //获取没有备货完成的备货单明细
            var uncompletedStockupStatus = new int?[] { OrderStockupStatus.New, OrderStockupStatus.PartStockup };
            //这里只查询可以拣货的数量，原因是只要把这部分库存拣货掉，就是有效的库存，可以出库。没有成功匹配的库存，就保持原样
            var unCompleteStockupQtyList = _repo.GetQueryableByQuery<shipping_stockup_detail>(p => p.STOCKUP_QTY > p.PICKED_QTY && uncompletedStockupStatus.Contains(p.STOCKUP_STATUS_SC) && p.SHIPPING_ORDER_ID == shippingOrderId && p.LINE_ID == lineId).ToList();
            CheckShppingStockupDetailExists(unCompleteStockupQtyList);
            CheckUnCompleteQty(pickedQty, unCompleteStockupQtyList.Sum(p => CommonMethod.GetDecReduce(new decimal?[] { p.STOCKUP_QTY, p.PICKED_QTY })));

            // The open details are rechecked by order and line here; the row loaded first is used
            // only for its owner and SKU in the inventory query.
            var stockupDetailActDic = OrganizationStockupDictory(unCompleteStockupQtyList, pickedQty);
            // SCM.WMS7.Service.Common.ApplicationService.ShippingOrderStockupConfirmAppService
            var stockupService = _unity.Resolve<ShippingOrderStockupConfirmAppService>();
            // The matched inventory rows, ordered by SKU_ID, are handed to the confirm call as its
            // mode strategy through Init, while toLoc travels as UDF3.
            var saveVInvenStdDtoList = _unity.Resolve<GenerateShippingStockupDetail>();
            saveVInvenStdDtoList.Init(availableInvList);
            var udfSetting = new UDFSettingDTO();
            udfSetting.UDF3 = toLoc;
            stockupService.ManualStockupConfirm(shippingOrderId, stockupDetailActDic, udfSetting: udfSetting, modeStrategy: saveVInvenStdDtoList);
        }

        /// <summary>
        /// Spreads pickQty over the open details of each SKU group in list order and returns the
        /// quantity to confirm for each detail. Each group starts again from the full pickQty. The
        /// outer check can therefore stop only when pickQty itself is zero or negative.
        /// </summary>
        private Dictionary<shipping_stockup_detail, decimal> OrganizationStockupDictory(List<shipping_stockup_detail> stockUpList, decimal pickQty)
        {
            var stockupActDic = new Dictionary<shipping_stockup_detail, decimal>();
            var groupStockupList = stockUpList.GroupBy(p => p.SKU_ID).ToDictionary(k => k.Key, v => v.ToList());
            foreach (var kv in groupStockupList)
            {
                decimal tempQty = pickQty;
                if (tempQty <= 0)
                {
                    break;
                }
                foreach (var stockUp in kv.Value)
                {
                    var unCompleteStockupQty = CommonMethod.GetDecReduce(new decimal?[] { stockUp.STOCKUP_QTY, stockUp.PICKED_QTY });
                    // A detail with more outstanding than what is left takes all of it, and the
                    // group ends. For example, with outstanding 8 and 5 left, the detail gets 5
                    // and tempQty becomes 0.
                    if (unCompleteStockupQty > tempQty)
                    {
                        stockupActDic.Add(stockUp, tempQty);
                        tempQty = 0;
                    }
                    else
                    {
                        // Otherwise the detail is filled completely and the rest carries on to the
                        // next detail in the same group.
                        stockupActDic.Add(stockUp, unCompleteStockupQty);
                        tempQty = CommonMethod.GetDecReduce(new decimal?[] { tempQty, unCompleteStockupQty });
                    }
                    if (tempQty <= 0)
                    {
                        break;
                    }
                }
            }
            return stockupActDic;
        }

        /// <summary>
        /// tips is placed in the message twice, naming the operation both for the requested and for
        /// the available quantity.
        /// </summary>
        private void CheckQty(decimal pickedQty, decimal availableQty, string tips)
        {
            if (pickedQty > availableQty)
            {
                throw new BusinessException(string.Format("实际{0}数量[{1}]大于库存可{2}数量[{3}],请检查!", tips, pickedQty, tips, availableQty).R());
            }
        }

        /// <summary>
        /// A null list is rejected the same way as an empty one.
        /// </summary>
        private void CheckShppingStockupDetailExists(List<shipping_stockup_detail> stockUpList)
        {
            if (stockUpList == null || !stockUpList.Any())
            {
                throw new BusinessException("没有符合条件的备货明细,请检查!".R());
            }
        }

        /// <summary>
        /// availableQty here is the total outstanding stockup quantity, not inventory.
        /// </summary>
        private void CheckUnCompleteQty(decimal pickedQty, decimal availableQty)
        {
            if (pickedQty > availableQty)
            {
                throw new BusinessException(string.Format("实际拣货数量[{0}]大于待拣货数量[{1}],请检查!", pickedQty, availableQty).R());
            }
        }

        /// <summary>
        /// Moves pickedQty from lpnId to toLpnId at the same location through one inventory move,
        /// without a target quantity per SKU row.
        /// </summary>
        public void SplitLpn(string ownerId, string skuId, string loc, string lpnId, string toLpnId, decimal pickedQty)
        {

            var stockupDetail = new QueryModel
            {
                Items =
                {
                 new ConditionItem("OWNER_ID",QueryMethod.EqualTo,ownerId),
                 new ConditionItem("SKU_ID",QueryMethod.EqualTo,skuId),
                 new ConditionItem("LOC",QueryMethod.EqualTo,loc),
                 new ConditionItem("LPN_ID",QueryMethod.EqualTo,lpnId)
                }
            };

            //Step 检查库存是否满足本次要求拣货的数量
            var availableInvList = _repo.GetQueryableByQuery<vinventory_std>(c => c.AVAILABLE_QTY > 0).Where(stockupDetail).OrderBy(p => p.SKU_ID).ToList();
            CheckQty(pickedQty, availableInvList.Sum(p => p.AVAILABLE_QTY.Value), tips: "拆托");


            var invService = _unity.Resolve<InvMoveServiceNew>();
            // Create, CreateDetails, Allocate and Confirm all run between ProhibitCommit and
            // ResetCommit, and Commit is called once after them. If any step throws, the Commit
            // line is not reached.
            _unitofWorkWrap.ProhibitCommit();
            var invMove = new InvMoveEditDTO()
            {
                OWNER_ID = ownerId,
                MOVE_STATUS_SC = InvMoveStatus.New,
                MOVE_TYPE_SC = InvMoveType.Normal,
                MOVE_MODE_SC = "STMove",
                IS_BILLING = "N",
                IS_EDI_SYNC_FLG = "N"
            };

            // Allocate and Confirm take no move argument, so the resolved invService instance
            // carries the move created here through the later calls; they must stay in this order
            // on the same instance.
            invService.Create(invMove);
            var invMoveDetails = OrganizationInvMoveDetails(ownerId, skuId, toLpnId, pickedQty, availableInvList);
            invService.CreateDetails(invMoveDetails);
            invService.Allocate(isRecreate: false);
            invService.Confirm();
            _unitofWorkWrap.ResetCommit();
            _unitofWorkWrap.Commit();
        }

        /// <summary>
        /// Takes rows in the given order until splitQty is used up. Each row moves at most its
        /// available quantity and keeps its own location as TO_LOC, so stock changes LPN but not
        /// location.
        /// </summary>
        private List<InvMoveDetailEditDTO> OrganizationInvMoveDetails(string ownerId, string skuId, string toLpnId, decimal splitQty, List<vinventory_std> invList)
        {
            List<InvMoveDetailEditDTO> result = new List<InvMoveDetailEditDTO>();
            decimal tempSplitQty = splitQty;
            foreach (var inv in invList)
            {
                var tempMoveDetail = new InvMoveDetailEditDTO();
                WmsAutoMapper.Mapper.Map(inv, tempMoveDetail);
                // For example, with 5 left to split and a row holding 8, moveQty is 5.
                decimal moveQty = Math.Min(tempSplitQty, inv.AVAILABLE_QTY.Value);
                tempMoveDetail.MOVE_QTY = moveQty;
                tempMoveDetail.TO_LPN_ID = toLpnId;
                tempMoveDetail.TO_LOC = inv.LOC;
                result.Add(tempMoveDetail);
                tempSplitQty = CommonMethod.GetDecReduce(new decimal?[] { tempSplitQty, moveQty });
                if (tempSplitQty <= 0)
                {
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Null or empty input returns without any query, and the waves for all orders are loaded
        /// in one query.
        /// </summary>
        public void FillWaveTemplateName(List<ShippingOrderQueryDTO> shippingOrderList)
        {
            if (shippingOrderList == null || !shippingOrderList.Any())
            {
                return;
            }
            // Distinct removes repeated wave ids before the database lookup.
            var waveIds = shippingOrderList.Select(p => p.WAVE_ID).Distinct().ToList();
            var waveList = _repo.GetByQuery<wave>(p => waveIds.Contains(p.WAVE_ID), true);
            foreach (var order in shippingOrderList)
            {
                // Orders without a wave keep their SO_UDF35 unchanged. An order whose wave is not
                // found gets null.
                if (!string.IsNullOrEmpty(order.WAVE_ID))
                {
                    order.SO_UDF35 = waveList.FirstOrDefault(p => p.WAVE_ID == order.WAVE_ID)?.WAVE_TEMPLATE_NAME;
                }
            }
        }
    }

}
