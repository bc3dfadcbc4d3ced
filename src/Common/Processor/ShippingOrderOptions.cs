using System;
using System.Collections.Generic;
using SCM.Contract.CommonConfigration.DTO.Enum;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Outbound;
 
namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// Option flags for one shipping-order processing call. Most default to false or null, so a
    /// bare instance leaves optional behaviour off, except the few properties initialised to true
    /// below (process-list search, OMS status sync, status-change message, order status check and
    /// the wave-task check), which a caller must set to false to skip.
    /// </summary>
    public class ShippingOrderOptions
    {
        /// <summary>
        /// 是否同步更新订单
        /// </summary>
        public bool? SyncUpdateOrder { get; set; }
 
        /// <summary>
        /// 禁止更新订单
        /// </summary>
        public bool ProhibitUpdateOrder { get; set; }
 
        /// <summary>
        /// 操作类型
        /// </summary>
        public string Operate { get; set; }
 
        /// <summary>
        /// 是否不重新加载发货订单明细
        /// </summary>
        public bool IsNotReloadDetail { get; set; }
 
        /// <summary>
        /// 是否忽略序列号
        /// </summary>
        public bool IsIgnoreSerial { get; set; }
 
        /// <summary>
        /// 是否忽略LpnId
        /// </summary>
        public bool IsIgnoreLpnId { get; set; }
 
        /// <summary>
        /// 是否异步发送消息
        /// </summary>
        public bool IsAsnycMessage { get; set; }
 
        /// <summary>
        /// 更新订单是否使用SQL更新
        /// </summary>
        public bool IsUpdateOrderNotBySql { get; set; }
 
        /// <summary>
        /// 是否直接移到目标库位, 不经过暂存库位
        /// </summary>
        public bool IsToLocByStage { get; set; }
 
        /// <summary>
        /// 拣货自定义字段配置
        /// </summary>
        public UDFSettingDTO PickUdfSetting { get; set; }
 
        /// <summary>
        /// 发货订单自定义字段配置
        /// </summary>
        public UDFSettingDTO ShippingUdfSetting { get; set; }
 
        /// <summary>
        /// 是否发货订单创建时间
        /// </summary>
        public DateTime? AssignCreateTime { get; set; }
 
        /// <summary>
        /// 库存事务
        /// </summary>
        public List<inv_trans> InvTrans { get; set; }
 
        /// <summary>
        /// 批次信息
        /// </summary>
        public List<inv_lot> InvLots { get; set; }
 
        /// <summary>
        /// 重置订单总数量
        /// </summary>
        public bool ResetTotalOrderQty { get; set; }
 
        /// <summary>
        /// 订单行状态
        /// </summary>
        public int? OrderStatus { get; set; }
 
        /// <summary>
        /// 禁止预警状态
        /// </summary>
        public bool ProhibitWarningStatus { get; set; }
 
        /// <summary>
        /// 创建设备任务
        /// </summary>
        public bool IsCreateDeviceTask { get; set; }
 
        /// <summary>
        /// 不校验订单取消
        /// </summary>
        public bool IsNotCheckOrderCancel { get; set; }
 
        /// <summary>
        /// 更新发货订单明细
        /// </summary>
        public bool IsUpdateOrderDetail { get; set; }
 
        /// <summary>
        /// 是否处理拣货数量
        /// </summary>
        public bool IsProcessPickQty { get; set; }
 
        /// <summary>
        /// 是否执行明细时间戳
        /// </summary>
        public bool IsExecuteDetailTimestamp { get; set; }
 
        /// <summary>
        /// 自动计算是否占用
        /// </summary>
        public bool IsAutoCalcHasStockup { get; set; }
 
        /// <summary>
        /// 拆分发货单明细
        /// </summary>
        public bool IsSplitPickDetail { get; set; }
 
        /// <summary>
        /// 新库存条件
        /// </summary>
        public InvKeyDTO ToInvKey { get; set; }
 
        /// <summary>
        /// 拣货是否密码管理
        /// </summary>
        public bool IsSerialPicked { get; set; }
 
        /// <summary>
        /// 序列号是否匹配批次
        /// </summary>
        public List<string> SerialLotMatchFields { get; set; }
 
        /// <summary>
        /// 创建占用明细
        /// </summary>
        public bool IsCreateStockupDetail { get; set; }
 
        /// <summary>
        /// 不用使用sql更新拣货
        /// </summary>
        public bool IsNoUsingSqlUpdatePick { get; set; }
 
        /// <summary>
        /// 产生拣货任务
        /// </summary>
        public bool IsGeneratePickTask { get; set; }
 
        /// <summary>
        /// 校验流程配置签出标签
        /// </summary>
        public bool IsCheckProcessList { get; set; }
 
        /// <summary>
        /// 是否搜索发货流程配置
        /// </summary>
        public bool IsSearchShippingProcessList { get; set; } = true;
 
        /// <summary>
        /// oms同步状态
        /// </summary>
        public bool IsOmsSyncStatus { get; set; } = true;
 
        /// <summary>
        /// 操作信息
        /// </summary>
        public OperateInfo OperateInfo { get; set; }
 
        /// <summary>
        /// 是否判断已发送过消息
        /// </summary>
        public bool IsNewSendMessage { get; set; }
 
        /// <summary>
        /// 是否校验异常顺序
        /// </summary>
        public bool IsSendMessageEnableSequence { get; set; }
 
        /// <summary>
        /// 是否完全处理订单明细
        /// </summary>
        public bool IsDealWhloleDetail { get; set; }
 
        /// <summary>
        /// 是否批量处理订单明细
        /// </summary>
        public bool IsBatchDealDetail { get; set; }
 
        /// <summary>
        /// 忽略库存占用
        /// </summary>
        public bool IsIgnoreHasStockup { get; internal set; }
 
        /// <summary>
        /// 忽略托盘
        /// </summary>
        public bool IsIgnoreContainer { get; set; }
 
        /// <summary>
        /// 需要更新订单
        /// </summary>
        public bool IsNewUpdateOrder { get; set; }
 
        /// <summary>
        /// 不检查序列号
        /// </summary>
        public bool IsNotCheckInvSerialStatus { get; set; }
 
        /// <summary>
        /// 是否总是保持序列号分配
        /// </summary>
        public bool IsAlwaysKeepInvUsed { get; set; }
 
        /// <summary>
        /// 需要授权库区
        /// </summary>
        public bool IsAuthArea { get; set; }
 
        /// <summary>
        /// 需要批量提交数据
        /// </summary>
        public bool IsBatchCommit { get; set; }
 
        /// <summary>
        /// 序列号订单
        /// </summary>
        public bool IsSerialShippingOrder { get; set; }
 
        /// <summary>
        /// 使用占用更新信息
        /// </summary>
        public bool IsUsingStockupUpdateInfo { get; set; }
 
        /// <summary>
        /// 排除搜索字段
        /// </summary>
        public List<string> NotSearchFeilds { get; set; }
 
        /// <summary>
        /// 不检验设备编码是否已经存在
        /// </summary>
        public bool IsNotCheckEquipmentNoExists { get; set; }
 
        /// <summary>
        /// 发货条件
        /// </summary>
        public ShippingCondition shippingCondition { get; set; }
 
        /// <summary>
        /// 忽略Serial的Sku检查
        /// </summary>
        public bool IsIgnoreSerialSkuCheck { get; set; }
 
        /// <summary>
        /// 支持替换Sku
        /// </summary>
        public bool IsSupportReplaceSku { get; set; }
 
        /// <summary>
        /// 发送订单状态变化消息
        /// </summary>
        public bool IsSendMessageOmsStatusChange { get; set; } = true;
 
        /// <summary>
        /// 检查订单状态
        /// </summary>
        public bool IsCheckOrderStatus { get; set; } = true;

        /// <summary>
        /// 校验订单是否被波次规划
        /// </summary>
        public bool IsCheckIsGeneratedWavePickTask { get; set; } = true;

        /// <summary>
        /// Whether an order whose picks reach the maximum allocate status must be re-allocated.
        /// </summary>
        public bool IsEnableMaxAllocatePickStatus { get; set; }
 
    }
}
