/*
 * Sets the tally work order's review status and assigns reviewed packing quantities to shipping
 * pick-list rows. The status update sums the review quantities of the packing details and stamps
 * the review-step record. The pick builder loads pick rows for the current shipping order and
 * groups them by SKU and lot. It then spreads each packed group's review total across those rows,
 * newest first. Both methods read instance state that must already be loaded, such as the work
 * order, the packing plan, its detail rows and the current shipping order.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.Model;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Criteria.Sys;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Criteria.Default;
using Quantum.FrameWorkCore.EFEx;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.DTO.Dto.CustomsDeclaration;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.GdsCode;
using SCM.WMS7.DTO.Enum;
using static SCM.WMS7.Service.Common.BaseConfig;
using SCM.WMS7.Service.Common.USMSendService.Dto;
using SCM.WMS7.Service.Common.Dto;
using SCM.WMS7.Service.Common.USMSendService;
using SCM.WMS7.Service.Common.Dto.GdsCode.GetAuth;
using SCM.WMS7.Service.Common.Dto.GdsCode.GetClassA;
using SCM.WMS7.Service.Common.Dto.GdsCode.GetReceipt;
using SCM.WMS7.Service.Common.Dto.GdsCode.GetStatus;
using SCM.WMS7.Model;
using Newtonsoft.Json;
using SCM.WMS7.Service.Common.Dto.GdsCode.Public;
using SCM.WMS7.Service.Common.Dto.GdsCode.GetStock;
using SCM.WMS7.Service.Common.Dto.CustomsDeclaration;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 保税直进直出Service
    /// </summary>
    public partial class LorrovexService : BaseService, ILorrovexService
    {
        /// <summary>
        /// 更新作业单状态
        /// </summary>
        private void UpdateWorkOrderStatus()
        {
            // Status becomes Review only when the summed review quantity equals the order total:
            // reviewing 10 of 10 gives Review, while 6 of 10 gives PartReview.
            TallyWorkOrder.WORK_STATUS = TallyPackingActualDetails.Sum(n => n.REVIEW_QTY) == TallyWorkOrder.TOTAL_ORDER_QTY ? TallyWorkStatus.Review : TallyWorkStatus.PartReview;
            AutoFull(TallyWorkOrder);

            // First throws if no Review step record is loaded. The begin date is stamped on every
            // call, but the executor and end date are set only on a full review.
            var secondStausModel = TallyWorkStatuss.First(n => n.STATUS == TallyWorkStatus.Review);
            secondStausModel.EXECUTE_B_DATE = DateTime.Now;
            if (TallyWorkOrder.WORK_STATUS == TallyWorkStatus.Review)
            {
                secondStausModel.EXECUTE_BY = _user.UserID;
                secondStausModel.EXECUTE_E_DATE = DateTime.Now;
            }
            AutoFull(secondStausModel);
        }

        /// <summary>
        /// 构建dic明细:理货包装明细和相关拣货单
        /// </summary>
        /// <param name="dicActual"></param>
        /// <returns></returns>
        private Dictionary<dynamic, Dictionary<v_shipping_pick_list, decimal?>> BuildDicPick(Dictionary<object, List<tally_packing_actual_detail>> dicActual)
        {
            string orderId = _packingPlan.SHIPPING_ORDER_ID;
            // The SKU filter comes from the packing details field, not from the dicActual keys.
            List<string> skuIds = _actualDetails.Select(n => n.SKU_ID).Distinct().ToList();

            var picks = _repo.GetByQuery<v_shipping_pick_list>(n => n.SHIPPING_ORDER_ID == orderId && skuIds.Contains(n.SKU_ID) && "Y" != n.IS_BIND_CONTAINER, true, true);
            //批次清空设置
            picks.ForEach(n =>
            {
                // Serial-controlled SKUs and empty lots get an empty lot. Their groups then match
                // only keys whose NINE_CODE is an empty string; a null NINE_CODE matches nothing.
                n.LOT_ATTR06 = string.IsNullOrEmpty(n.LOT_ATTR06) || _cacheOwnerInfo.GetSkuRule(_nowShippinpOrder.OWNER_ID, n.SKU_ID).IS_SERIAL == "Y" ? "" : n.LOT_ATTR06;
            });

            //理货单作业单已经存在拣货单，但是再次生成包装计划单，需要重新校验拣货单，增加，商品id和批次的匹配条件
            var picks_dic = picks.GroupBy(n => new { n.SKU_ID, n.LOT_ATTR06 }).ToDictionary(n => n.Key, n => n.ToList().OrderByDescending(a => a.CREATED_DATE).ToList());
            var actual_picks_dic = new Dictionary<object, Dictionary<v_shipping_pick_list, decimal?>>();

            decimal? review_qty = 0;
            decimal picked_qty = 0;
            string outer_container_id = string.Empty;
            foreach (var item in dicActual)
            {
                dynamic key = item.Key;
                outer_container_id = (string)key.NINE_CODE;
                // This anonymous type has the same property names and types as the grouping key,
                // so it compares equal by value and can find the group.
                var skuLot = new { SKU_ID = (string)key.SKU_ID, LOT_ATTR06 = outer_container_id };
                if (!picks_dic.ContainsKey(skuLot))
                    throw new BusinessException(string.Format("{0}-{1},{2}", (object)key.SKU_ID, (object)key.NINE_CODE, C.R("")));

                var picks_temp = picks_dic[skuLot];
                review_qty = item.Value.Sum(n => n.REVIEW_QTY);

                // Sum skips null review or picked quantities, so an all-null group counts as 0.
                if (review_qty > picks_temp.Sum(n => n.PICKED_QTY))
                    throw new BusinessException(string.Format("{0}-{1},{2}", (object)key.SKU_ID, (object)key.NINE_CODE, C.R("")));

                var picks_temp_new = new Dictionary<v_shipping_pick_list, decimal?>();
                //依次给拣货明细分配复核数量，直到复核数量使用光
                foreach (var model in picks_temp)
                {
                    // Each pick row takes the smaller of its picked quantity and the remainder.
                    // For example, review 15 against rows picked 10 and 8 (newest first) assigns
                    // 10 and then 5, and the loop stops at 0.
                    picked_qty = model.PICKED_QTY > review_qty ? review_qty.Value : model.PICKED_QTY;

                    review_qty = (review_qty - picked_qty);
                    picks_temp_new.Add(model, picked_qty);
                    // If the review total is already 0, the first row is recorded with 0 and the
                    // loop ends.
                    if (review_qty == 0)
                        break;
                }
                // Add throws if two input groups map to the same SKU and lot pair.
                actual_picks_dic.Add(skuLot, picks_temp_new);
            }

            return actual_picks_dic;
        }
    }
}
