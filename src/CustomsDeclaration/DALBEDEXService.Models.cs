using Newtonsoft.Json;
using SCM.Contract.Common.IService;
using SCM.Contract.Configration.IService;
using SCM.Contract.Mobile.Request;
using SCM.Contract.Mobile.Response;
using SCM.Contract.Mobile.Response.Customization.DALBEDEX;
using SCM.Contract.Mobile.Response.InventoryOpration;
using SCM.Contract.RoleManage.IService;
using SCM.Contract.RoleManage.ViewModel;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Contract;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Tools.NetHttp;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DALBEDEXService : BaseService, IYLYNService, IAppService
    {
    }

    /// <summary>
    /// Row shape for order quantities still waiting to be allocated, per warehouse, material and
    /// LOT04 batch; lpn_qty carries the pallet count alongside the quantity.
    /// </summary>
    public class ZJDATA
    {
        /// <summary>
        /// 仓库ID
        /// </summary>
        public string WHID { get; set; }

        /// <summary>
        /// 物料名称
        /// </summary>
        public string NAME { get; set; }

        /// <summary>
        /// 订单待分配数量
        /// </summary>
        public decimal num { get; set; }

        /// <summary>
        ///  批号
        /// </summary>
        public string LOT04 { get; set; }

        /// <summary>
        /// 打包托数
        /// </summary>
        public decimal lpn_qty { get; set; }


    }

    /// <summary>
    /// Allocation report row for one waybill, giving stock-out order quantity and allocated
    /// quantity per material, location and batch, with case pack size for converting quantities to
    /// cases.
    /// </summary>
    public class AllcationDetailByWayNo
    {
        /// <summary>
        /// 出库波次号
        /// </summary>
        public string SHIPPING_ORDER_ID { get; set; }

        /// <summary>
        /// 物料编码
        /// </summary>
        public string SKU_ID { get; set; }

        /// <summary>
        /// 物料名称
        /// </summary>
        public string SKU_NAME { get; set; }

        /// <summary>
        /// 货位编号
        /// </summary>
        public string LOC { get; set; }

        /// <summary>
        /// 码垛批号
        /// </summary>
        public string BAR_CODE5 { get; set; }

        /// <summary>
        /// 出库单数量
        /// </summary>
        public decimal STOCKUP_QTY { get; set; }

        /// <summary>
        /// 箱装数
        /// </summary>
        public decimal PACK_QTY { get; set; }

        /// <summary>
        /// 分配数量
        /// </summary>
        public decimal ALLOCATED_QTY { get; set; }

        /// <summary>
        /// 生产日期
        /// </summary>
        public DateTime? PRODUCT_DATE { get; set; }
        /// <summary>
        /// 批次3
        /// </summary>
        public string LOT03 { get; set; }
        /// <summary>
        /// 批次2
        /// </summary>
        public string LOT02 { get; set; }
        /// <summary>
        /// 出库生产批号
        /// </summary>
        public string UDF35 { get; set; }
        /// <summary>
        /// 拣货货位
        /// </summary>
        public string PK_LOGICAL_LOC { get; set; }

        /// <summary>
        /// 出库单托数
        /// </summary>
        public decimal STOCKUP_LPN_QTY { get; set; }
    }

    /// <summary>
    /// Operation codes held as string constants; the Description attribute carries the display
    /// label for each code, so the constant value must stay stable wherever the code is stored or
    /// compared.
    /// </summary>
    public sealed class DALBEDEXOperationDesc
    {
        [Description("工单托盘上架")]
        public const string CarPutawayByLpn = "CarPutawayByLpn";

        [Description("托盘下架分配")]
        public const string GetLpnInvInfo = "GetLpnInvInfo";
    }

    /// <summary>
    /// Per owner and material totals of allocated and picked quantity; both are nullable, so a
    /// missing total stays null rather than zero.
    /// </summary>
    public class shipping_pick_detail_list
    {
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public decimal? ALLOCATED_QTY { get; set; }
        public decimal? PICKED_QTY { get; set; }
    }


    /// <summary>
    /// Picking report row for one waybill line, keeping the production batch from the order (UDF35)
    /// next to the batch on stock (B_UDF5) so the two can be compared.
    /// </summary>
    public class PickDetailByWayNo
    {
        /// <summary>
        /// 物料编码
        /// </summary>
        public string SKU_ID { get; set; }

        /// <summary>
        /// 物料名称
        /// </summary>
        public string SKU_NAME { get; set; }

        /// <summary>
        /// 所在货位
        /// </summary>
        public string LOC { get; set; }

        /// <summary>
        /// 批次3
        /// </summary>
        public string LOT_ATTR03 { get; set; }

        /// <summary>
        /// 生产日期
        /// </summary>
        public DateTime? PRODUCE_DATE { get; set; }

        /// <summary>
        /// 未拣数量
        /// </summary>
        public decimal UNPICK_QTY { get; set; }

        /// <summary>
        /// 已拣数量
        /// </summary>
        public decimal PICKED_QTY { get; set; }

        /// <summary>
        /// 已分配数量
        /// </summary>
        public decimal ALLOCATED_QTY { get; set; }

        /// <summary>
        /// 出库单的生产批号
        /// </summary>
        public string UDF35 { get; set; }

        /// <summary>
        /// 库存的生产批号
        /// </summary>
        public string B_UDF5 { get; set; }

        /// <summary>
        /// 箱装数
        /// </summary>
        public decimal PACK_QTY { get; set; }

        /// <summary>
        /// 拣货货位
        /// </summary>
        public string PK_LOGICAL_LOC { get; set; }

        /// <summary>
        /// 出库波次号
        /// </summary>
        public string SHIPPING_ORDER_ID { get; set; }

        /// <summary>
        /// 行号
        /// </summary>
        public string LINE_ID { get; set; }

        /// <summary>
        /// 托盘ID列表
        /// </summary>
        public List<string> LPN_ID_LIST { get; set; }
    }

}
