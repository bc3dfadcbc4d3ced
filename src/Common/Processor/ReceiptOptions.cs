using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// Per-call settings for receiving steps. Only SyncUpdateOrder is read by SetOptions, and only
    /// when it has a value.
    /// </summary>
    public class ReceiptOptions
    {
        /// <summary>
        /// 同步使用订单
        /// </summary>
        public bool? SyncUpdateOrder { get; set; }

        /// <summary>
        /// 更改明细
        /// </summary>
        public bool TrackDetail { get; set; }

        /// <summary>
        /// 获取所有Detail否则reloaddata是空的
        /// </summary>
        public Func<receipt, List<receipt_detail>> ReloadAllDetails { get; set; }

        /// <summary>
        /// 支持多线程
        /// </summary>
        public bool SupportMulitThread { get; set; }

        /// <summary>
        /// 进行订单换算(上架时必须true)
        /// </summary>
        public bool ConvertPackQuantity { get; set; }


        /// <summary>
        /// 略过架上检查
        /// </summary>
        public bool IsSkipShelfCheck { get; set; }

        /// <summary>
        /// 跳过库位验证
        /// </summary>
        public bool IsSkipLocValidate { get; set; }

        /// <summary>
        /// 时间限制
        /// </summary>
        public bool IsReceiptDateOverCurrentDate { get; set; }

        /// <summary>
        /// 操作名称
        /// </summary>
        public string Operate { get; set; }

        /// <summary>
        /// 序列号收货.默认收货1
        /// </summary>
        public bool IsSerialReceiving { get; set; }
        /// <summary>
        /// UDF字段
        /// </summary>
        public UDFSettingDTO Udf { get; set; }
        /// <summary>
        /// UDF字段
        /// </summary>
        public UDFSettingDTO RdhUdf { get; set; }
        /// <summary>
        /// 序列号UDF
        /// </summary>
        public UDFSettingDTO SerialUdf { get; set; }
        /// <summary>
        /// 自动拆分LPN 未填写Lpn的时候处理208.1专用
        /// </summary>
        public bool IsSplitLpn { get; set; }

        /// <summary>
        /// 不检查库存
        /// </summary>
        public bool IsNoCheckInv { get; set; }

        /// <summary>
        /// Lpn/Po/Line拆分保留收货单原有Udf信息
        /// </summary>
        public bool IsSplitKeepDeviceInfo { get; set; }
        /// <summary>
        /// 是否忽略状态检查
        /// </summary>
        public bool IsIgnoreStatusCheck { get; set; }

        /// <summary>
        /// 是否立即生成上架或质检信息
        /// </summary>
        public bool IsSyncCreateQcOrPutaway { get; set; } = false;
        
        
        /// <summary>
        /// 从
        /// </summary>
        public string SerialFrom { get; set; }

        /// <summary>
        /// 立即确认上架
        /// </summary>
        public bool IsPutawayConfirm { get; set; }
        /// <summary>
        /// 检查Po时，做SKU检查
        /// </summary>
        public bool CheckEditControl { get; set; } = true;

        /// <summary>
        /// 是否忽略序列号的itemcode检查，即以前的栈板码单码检查。如果是True的时候，itemcode检查根据PO范围内的itemcode做检查。
        /// </summary>
        public bool IsIgnoreSerialSkuCheck { get; set; }

        public bool IsPutawayException { get; set; }

        /// <summary>
        /// 是否处理变化的LPN
        /// </summary>
        public bool IsProcessLpnDetail { get; set; }
        /// <summary>
        /// 部分上架完成，判断是否进行收货完成判断
        /// </summary>
        public bool IsNoCheckPartReceivingWithPalletizedFlow { get; set; }
    }
}
