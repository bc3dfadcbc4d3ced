/*
 * Turns allocation results into pick-detail records for an order detail. Generate maps each
 * AllocateInvData to one record with new order status, copying the quantity, whole-case flag and
 * stock location keys from the allocated inventory row and the order identity from the detail.
 * FillPackInfo then sets the pack and unit fields, and FillRuleInfo adds the rule reference when a
 * rule was used.
 */
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Setting.AllocateRule;

namespace SCM.WMS7.Service.Outbound.Allocate
{
    /// <summary>
    /// 构建发单数据委托类
    /// 由于各个客户的实际情况有不同，这个类应该是被继承重构的
    /// </summary>
    public class DefaultGenerateSpdBuilder : IGenerateSpdBuilder
    {
        /// <summary>
        /// Re-initialised per pick record inside FillPackInfo, so its state reflects the last
        /// differing pack it was given.
        /// </summary>
        private ISkuPackService skuPackService;   
        public DefaultGenerateSpdBuilder(ISkuPackService skuPackService)
        {
            this.skuPackService = skuPackService;
        }

        /// <summary>
        /// 构建发单数据
        /// </summary>
        /// <param name="detail">订单明细</param>
        /// <param name="allocateDatas">分派返回的数据list</param>
        /// <returns>发单数据</returns>
        public List<ShippingPickDetailQueryDTO> Generate(shipping_order_detail detail, List<AllocateInvData> allocateDatas)
        {
            // The output keeps the order and count of allocateDatas; an empty list yields an empty
            // list.
            return allocateDatas.Select(n =>
                {
                    vinventory inv = n.Inv;
                    pack_detail packDetail = n.PackDetail;
                    var spd = new ShippingPickDetailQueryDTO
                    {
                        ORDER_STATUS_SC = OrderStatus.New.ToString(),
                        ALLOCATED_QTY = n.AllocatedQty,
                        FCL_LOGO = n.WholeCaseFlag,
                        KEY_LOT = inv.KEY_LOT,
                        LOT = inv.LOT,
                        LOC = inv.LOC,
                        LPN_ID = inv.LPN_ID,
                        CASE_ID = inv.CASE_ID
                    };
                    spd.WH_ID = detail.WH_ID;
                    spd.SHIPPING_ORDER_ID = detail.SHIPPING_ORDER_ID;
                    spd.ORDER_LINE_ID = detail.LINE_ID;
                    spd.OWNER_ID = detail.OWNER_ID;
                    spd.SKU_ID = detail.SKU_ID;
                    spd.SKU_NAME = detail.SKU_NAME;
                    FillPackInfo(spd, detail, packDetail);
                    FillRuleInfo(spd, n.Rule);
                    return spd;
                }).ToList();
        }

        /// <summary>
        /// 填充包装信息
        /// </summary>
        /// <param name="spd">分拣数据</param>
        /// <param name="detail">订单明细</param>
        /// <param name="packDetail">包装明细</param>
        private void FillPackInfo(ShippingPickDetailQueryDTO spd, shipping_order_detail detail, pack_detail packDetail)
        {
            // 取订单明细上的包装ID
            spd.PACK_ID = detail.PACK_ID;
            // 取ea（最小包装的计量单位）
            spd.EA_UOM_ID = detail.EA_UOM_ID;
            // 取订单明细上的计量单位
            spd.UOM_ID = detail.UOM_ID;
            // The detail's values are only defaults; a null pack quantity becomes 0.
            spd.PACK_QTY = detail.PACK_QTY ?? 0;
            // When the allocation carries a pack line, its unit, pack quantity and level override
            // the detail's values.
            if (packDetail != null)
            {
                spd.UOM_ID = packDetail.UOM_ID;
                spd.PACK_QTY = packDetail.PACK_QTY ?? 0;
                spd.PACK_LEVEL = packDetail.PACK_LEVEL;
                // If the pack line belongs to a different pack than the detail's, the EA unit is
                // reloaded from that pack; the detail's EA unit stays if that pack has no EA
                // level.
                if (spd.PACK_ID != packDetail.PACK_ID)
                {
                    spd.PACK_ID = packDetail.PACK_ID;
                    skuPackService.Init(packDetail.PACK_ID);
                    if (skuPackService.EAPack != null)
                    {
                        spd.EA_UOM_ID = skuPackService.EAPack.UOM_ID;
                    }
                }
            }
        }

        /// <summary>
        /// 填充分配规则信息
        /// </summary>
        /// <param name="spd">分拣数据</param>
        /// <param name="rule">分配规则</param>
        private void FillRuleInfo(ShippingPickDetailQueryDTO spd, allocate_rule_detail rule)
        {
            // By-inventory allocation sets no rule, so these fields stay unset for its rows.
            if (rule == null)
            {
                return;
            }
            spd.ALLOCATE_RULE_ID = rule.ALLOCATE_RULE_ID;
            spd.ALLOCATE_RULE_LINE_ID = rule.LINE_ID;
        }
    }
}
