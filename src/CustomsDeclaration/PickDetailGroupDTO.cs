/*
 * Holds one grouped row of pick data for a shipping order, with each property marked [DataMember].
 * getShippingOrderGroupDTO builds it by grouping pick-list rows on a key made from the chosen
 * group fields. It seeds each group's instance through Extend from the group's first row. It then
 * overwrites the SKU name, the summed quantities, the pick IDs, the line IDs and the remark. Only
 * the first group is returned, so rows in other groups never reach the result.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 拣货任务分组DTO
    /// </summary>
    public class PickDetailGroupDTO
    {
        /// <summary>
        /// Set through Extend from the group's first pick row, not computed from the group.
        /// </summary>
        [DataMember]
        public string SHIPPING_ORDER_ID { get; set; }

        /// <summary>
        /// 业务单位
        /// </summary>
        [DataMember]
        public string OWNER_ID { get; set; }

        /// <summary>
        /// 货品单位
        /// </summary>
        [DataMember]
        public string SKU_OWNER_ID { get; set; }

        /// <summary>
        /// 货品ID
        /// </summary>
        [DataMember]
        public string SKU_ID { get; set; }

        /// <summary>
        /// Not taken from the pick row: it is looked up in the cached SKU data for the given SKU
        /// owner, and stays null when that SKU is not found.
        /// </summary>
        [DataMember]
        public string SKU_NAME { get; set; }

        /// <summary>
        /// 包装ID
        /// </summary>
        [DataMember]
        public string PACK_ID { get; set; }

        /// <summary>
        /// 供应商ID
        /// </summary>
        [DataMember]
        public string VENDOR_ID { get; set; }

        /// <summary>
        /// 供应商名称
        /// </summary>
        [DataMember]
        public string VENDOR_NAME { get; set; }

        /// <summary>
        /// Lot attributes keep only the first row's values, so when they are not among the group
        /// fields, rows with different lots are merged and the other rows' values are lost.
        /// </summary>
        [DataMember]
        public string LOT_ATTR01 { get; set; }

        [DataMember]
        public string LOT_ATTR02 { get; set; }

        [DataMember]
        public string LOT_ATTR03 { get; set; }

        [DataMember]
        public string LOT_ATTR04 { get; set; }

        [DataMember]
        public string LOT_ATTR05 { get; set; }

        [DataMember]
        public string LOT_ATTR06 { get; set; }

        [DataMember]
        public string LOT_ATTR07 { get; set; }

        [DataMember]
        public string LOT_ATTR08 { get; set; }

        [DataMember]
        public string LOT_ATTR09 { get; set; }

        [DataMember]
        public string LOT_ATTR10 { get; set; }

        [DataMember]
        public string LOT_ATTR11 { get; set; }

        [DataMember]
        public string LOT_ATTR12 { get; set; }

        [DataMember]
        public string LOT_ATTR13 { get; set; }

        [DataMember]
        public string LOT_ATTR14 { get; set; }

        [DataMember]
        public string LOT_ATTR15 { get; set; }

        /// <summary>
        /// 生产日期
        /// </summary>
        [DataMember]
        public DateTime? PRODUCE_DATE { get; set; }

        /// <summary>
        /// 过期日期
        /// </summary>
        [DataMember]
        public DateTime? EXPIRE_DATE { get; set; }

        /// <summary>
        /// 存码ID
        /// </summary>
        [DataMember]
        public string UOM_ID { get; set; }

        /// <summary>
        /// 附属存码ID
        /// </summary>
        [DataMember]
        public string EA_UOM_ID { get; set; }

        /// <summary>
        /// 存码名称
        /// </summary>
        [DataMember]
        public string UOM_NAME { get; set; }


        /// <summary>
        /// 货位
        /// </summary>
        [DataMember]
        public string LOC { get; set; }

        /// <summary>
        /// 订单数量
        /// </summary>
        [DataMember]
        public decimal ORDER_QTY { get; set; }

        /// <summary>
        /// 分配数量
        /// </summary>
        [DataMember]
        public decimal ALLOCATED_QTY { get; set; }

        /// <summary>
        /// 拣货数量
        /// </summary>
        [DataMember]
        public decimal PICKED_QTY { get; set; }

        /// <summary>
        /// 发货数量
        /// </summary>
        [DataMember]
        public decimal SHIPPED_QTY { get; set; }

        /// <summary>
        /// 复核数量
        /// </summary>
        [DataMember]
        public decimal REVIEWED_QTY { get; set; }

        /// <summary>
        /// 拣货位置
        /// </summary>
        [DataMember]
        public string PK_LOGICAL_LOC { get; set; }

        /// <summary>
        /// Distinct PICK_ID values across the group; for example, rows with picks A, A and B give
        /// [A, B].
        /// </summary>
        [DataMember]
        public List<string> PICK_IDS { get; set; }

        [DataMember]
        public SkuQueryDTO SKU { get; set; }

        [DataMember]
        public List<PackDetailQueryDTO> PackDetails { get; set; }


        [DataMember]
        public DateTime? ASSIGN_DATE { get; set; }

        /// <summary>
        /// Distinct ORDER_LINE_ID values of the group. They select the order detail lines whose
        /// ORDER_QTY and SHIPPED_QTY are summed, so a line shared by several picks counts once.
        /// </summary>
        [DataMember]
        public List<decimal?> lineIds { get; set; }

        /// <summary>
        /// Remark of the first detail UDF whose LINE_ID is in lineIds; null when none matches.
        /// </summary>
        [DataMember]
        public string SOD_REMARK { get; set; }

        [DataMember]
        public string ZONE_ID { get; set; }
    }
}
