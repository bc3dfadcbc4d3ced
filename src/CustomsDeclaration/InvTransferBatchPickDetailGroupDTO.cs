using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// The class has no DataContract attribute, so DataContractSerializer treats it as a plain type
    /// and writes every public read-write property, whether or not it carries DataMember. The
    /// DataMember marks here do not select or rename members. Adding DataContract to the class
    /// would switch to opt-in, and any property without DataMember would then drop out of the
    /// payload. The regions mirror the transfer row, the SPInvTransferDto fields and the batch pick
    /// detail fields, so one object can carry all three kinds of data in a single grouped line.
    /// </summary>
    public class InvTransferBatchPickDetailGroupDTO
    {
        #region TRANSFER

        /// <summary>
        /// 数据库主键
        /// </summary>
        [DataMember]
        public string GUID
        {
            // The key is a free string with no format check on get or set. It may be null or empty
            // on a new line that has not been saved yet.
            get;
            // A public setter is needed because the serializer fills the object through its
            // properties when it reads the data.
            set;
        }

        /// <summary>
        /// 调拨编号
        /// </summary>
        [DataMember]
        public string TRANSFER_ID { get; set; }

        /// <summary>
        /// 行号
        /// </summary>
        [DataMember]
        public decimal LINE_ID { get; set; }

        /// <summary>
        /// 调拨状态
        /// </summary>
        [DataMember]
        public int TRANSFER_STATUS_SC { get; set; }

        /// <summary>
        /// 货主ID
        /// </summary>
        [DataMember]
        public string OWNER_ID { get; set; }

        /// <summary>
        /// SKU代码(sku)
        /// </summary>
        [DataMember]
        public string SKU_ID { get; set; }

        /// <summary>
        /// SKU名称（sku）
        /// </summary>
        [DataMember]
        public string SKU_NAME { get; set; }

        /// <summary>
        /// 调拨数量
        /// </summary>
        [DataMember]
        public decimal? TRANSFER_QTY { get; set; }

        /// <summary>
        /// 单位ID
        /// </summary>
        [DataMember]
        public string PACK_ID { get; set; }

        /// <summary>
        /// 包装单位
        /// </summary>
        [DataMember]
        public string UOM_ID { get; set; }


        /// <summary>
        /// EA单位
        /// </summary>
        [DataMember]
        public string EA_UOM_ID { get; set; }

        /// <summary>
        /// 包装比例
        /// </summary>
        [DataMember]
        public decimal? PACK_QTY { get; set; }

        /// <summary>
        /// 批次号（调拨之前）
        /// </summary>
        [DataMember]
        public string LOT { get; set; }

        /// <summary>
        /// 批次键值（调拨之前）
        /// </summary>
        [DataMember]
        public string KEY_LOT { get; set; }

        /// <summary>
        /// 库位（调拨之前）
        /// </summary>
        [DataMember]
        public string LOC { get; set; }

        /// <summary>
        /// LPN（调拨之前）
        /// </summary>
        [DataMember]
        public string LPN_ID { get; set; }

        /// <summary>
        /// 箱号（调拨之前）
        /// </summary>
        [DataMember]
        public string CASE_ID { get; set; }

        /// <summary>
        /// 批次号（调拨之后）
        /// </summary>
        [DataMember]
        public string TO_LOT { get; set; }

        /// <summary>
        /// 批次键值（调拨之后）
        /// </summary>
        [DataMember]
        public string TO_KEY_LOT { get; set; }

        /// <summary>
        /// 库位（调拨之后）
        /// </summary>
        [DataMember]
        public string TO_LOC { get; set; }

        /// <summary>
        /// LPN (调拨之后)
        /// </summary>
        [DataMember]
        public string TO_LPN_ID { get; set; }

        /// <summary>
        /// 箱号（调拨之后）
        /// </summary>
        [DataMember]
        public string TO_CASE_ID { get; set; }

        /// <summary>
        /// 录入人
        /// </summary>
        [DataMember]
        public string CREATED_BY { get; set; }

        /// <summary>
        /// 录入时间
        /// </summary>
        [DataMember]
        public DateTime? CREATED_DATE { get; set; }

        /// <summary>
        /// 修改人
        /// </summary>
        [DataMember]
        public string UPDATED_BY { get; set; }

        /// <summary>
        /// 修改时间
        /// </summary>
        [DataMember]
        public DateTime? UPDATED_DATE { get; set; }

        /// <summary>
        /// SKU货主ID
        /// </summary>
        [DataMember]
        public string SKU_OWNER_ID { get; set; }

        /// <summary>
        /// 调拨之后的SKU
        /// </summary>
        [DataMember]
        public string TO_SKU_ID { get; set; }

        /// <summary>
        /// 调拨之后的SKU名称
        /// </summary>
        [DataMember]
        public string TO_SKU_NAME { get; set; }


        /// <summary>
        /// 自定义1
        /// </summary>
        [DataMember]
        public string TRPD_UDF1 { get; set; }

        /// <summary>
        /// 自定义2
        /// </summary>
        [DataMember]
        public string TRPD_UDF2 { get; set; }

        /// <summary>
        /// 自定义3
        /// </summary>
        [DataMember]
        public string TRPD_UDF3 { get; set; }

        /// <summary>
        /// 自定义4
        /// </summary>
        [DataMember]
        public string TRPD_UDF4 { get; set; }

        /// <summary>
        /// 自定义5
        /// </summary>
        [DataMember]
        public string TRPD_UDF5 { get; set; }

        /// <summary>
        /// 自定义6
        /// </summary>
        [DataMember]
        public string TRPD_UDF6 { get; set; }

        /// <summary>
        /// 自定义7
        /// </summary>
        [DataMember]
        public string TRPD_UDF7 { get; set; }

        /// <summary>
        /// 自定义8
        /// </summary>
        [DataMember]
        public string TRPD_UDF8 { get; set; }

        /// <summary>
        /// 自定义9
        /// </summary>
        [DataMember]
        public string TRPD_UDF9 { get; set; }

        /// <summary>
        /// 自定义10
        /// </summary>
        [DataMember]
        public string TRPD_UDF10 { get; set; }

        /// <summary>
        /// 备注
        /// </summary>
        [DataMember]
        public string TRPD_REMARK { get; set; }

        /// <summary>
        /// 是否EDI同步标志 1为是 0为否
        /// </summary>
        [DataMember]
        public string IS_EDI_SYNC_FLG { get; set; }

        #endregion TRANSFER

        #region SPInvTransferDto
        /// <summary>
        /// 外部平台调拨编号
        /// </summary>
        [DataMember]
        public string EXTERNAL_TRANSFER_ID { get; set; }

        /// <summary>
        /// 平移类型 1-实物移动2-虚拟移动3-指针移动
        /// </summary>
        [DataMember]
        public string TRANSFER_MODE_SC { get; set; }

        /// <summary>
        /// 调拨类型
        /// </summary>
        [DataMember]
        public string TRANSFER_TYPE_SC { get; set; }

        /// <summary>
        /// 调拨原因
        /// </summary>
        [DataMember]
        public string TRANSFER_REASON_SC { get; set; }

        /// <summary>
        /// 总调拨数量
        /// </summary>
        [DataMember]
        public decimal? TOTAL_TRANSFER_QTY { get; set; }

        /// <summary>
        /// 总确定数量
        /// </summary>
        [DataMember]
        public decimal? TOTAL_CONFIRM_QTY { get; set; }

        /// <summary>
        /// 现有作业区Z-拣货作业区S-存储作业区
        /// </summary>
        [DataMember]
        public string ZONE_ID { get; set; }

        /// <summary>
        /// 前置逻辑库位(拣货逻辑库位)
        /// </summary>
        [DataMember]
        public string PK_LOGICAL_LOC { get; set; }

        /// <summary>
        /// 外部批次
        /// </summary>
        [DataMember]
        public string EXTERNAL_LOT { get; set; }
        #endregion SPInvTransferDto

        #region InvTransferBatchPickDetailDTO
        /// <summary>
        /// This holds the ids of the pick rows merged into this group. It starts as null rather
        /// than empty, so code that counts or loops over it must check for null first. Nothing here
        /// prevents duplicate ids, and grouping code that appends to this list must avoid adding
        /// the same pick twice.
        /// </summary>
        [DataMember]
        public List<string> PICK_IDS { get; set; }
        /// <summary>
        /// This object is null unless it is assigned. It is a separate copy of item data and is not
        /// tied to SKU_ID or TO_SKU_ID, so the two may disagree.
        /// </summary>
        [DataMember]
        public SkuQueryDTO SKU { get; set; }
        /// <summary>
        /// This list has no initializer, so it is null until a caller assigns it. Readers must
        /// handle null as well as an empty list. The pack ratio for the line also travels
        /// separately in PACK_QTY, and nothing in this class keeps the two in agreement.
        /// </summary>
        [DataMember]
        public List<PackDetailQueryDTO> PackDetails { get; set; }

        /// <summary>
        /// 分组后的调拨数量
        /// </summary>
        [DataMember]
        public decimal? DETAIL_TRANSFER_QTY { get; set; }
        /// <summary>
        /// 分组之前的库位
        /// </summary>
        [DataMember]
        public string STORAGE_LOC { get; set; }
        /// <summary>
        /// 分组之后的库位已分配数量
        /// </summary>
        [DataMember]
        public decimal? GROUP_ALLOCATED_QTY { get; set; }

        /// <summary>
        /// 分组之后的库位待分配数量
        /// </summary>
        [DataMember]
        public decimal? GROUP_WAIT_ALLOCATED_QTY { get; set; }
        /// <summary>
        /// This list also starts as null. It sits beside the single EXTERNAL_LOT string, and
        /// nothing in this class keeps the two consistent; a grouped line may list several lots
        /// here while EXTERNAL_LOT holds one value or none.
        /// </summary>
        [DataMember]
        public List<string> ExternalLots { get; set; }

        #endregion InvTransferBatchPickDetailDTO
    }
}
