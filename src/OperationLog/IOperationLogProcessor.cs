/*
 * Declares the operation-log processor, with one call for OperationInfo records and one for
 * UdfOperationInfo records. Alongside it are three enums naming source modules, outcomes and
 * actions. Each enum member carries a Description attribute holding its Chinese display text.
 * Members take implicit values from 0 in declaration order, so inserting or moving a member shifts
 * every later value.
 */
using System.ComponentModel;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service.OperationLog;

/// <summary>
/// 操作日志处理器
/// </summary>
public interface IOperationLogProcessor
{
    /// <summary>
    /// 日志记录
    /// </summary>
    void Log(OperationInfo operation);

    /// <summary>
    /// UdfOperationInfo is a separate type from OperationInfo, so those records come through this
    /// call rather than Log.
    /// </summary>
    void UdfLog(UdfOperationInfo operation);
}

/// <summary>
/// 操作来源模块
/// </summary>
public enum OperationModule
{
    /// <summary>
    /// TRANSFER is 0 and each following module counts up by one, so LOAD_ORDER is 18; casing is not
    /// uniform (ProduceScrap is mixed case), so use names exactly as written.
    /// </summary>
    [System.ComponentModel.Description("库存转移")] TRANSFER,
    [System.ComponentModel.Description("库存移动")] MOVE,
    [System.ComponentModel.Description("库存盘点")] COUNT,
    /// <summary>
    /// OTRANSFER (货权转移, ownership transfer) is distinct from TRANSFER (库存转移, stock transfer) and
    /// MOVE (库存移动, stock move).
    /// </summary>
    [System.ComponentModel.Description("货权转移")] OTRANSFER,
    [System.ComponentModel.Description("货品")] SKU,
    [System.ComponentModel.Description("拆装工作单")] DISASSEMBLY,
    [System.ComponentModel.Description("增值服务单")] VAS,
    [System.ComponentModel.Description("组装工作单")] ASSEMBLY,
    [System.ComponentModel.Description("异常工作单")] ABNORMAL,
    [System.ComponentModel.Description("库存调整")] ADJUSTMENT,
    [System.ComponentModel.Description("整理单")] ARRANGE,
    /// <summary>
    /// ProduceScrap (生产报废单, production scrap order) has the value 11.
    /// </summary>
    [System.ComponentModel.Description("生产报废单")] ProduceScrap,
    [System.ComponentModel.Description("合同")] CONTRACT,
    [System.ComponentModel.Description("应付凭证")] PAYABLE,
    [System.ComponentModel.Description("合同费率")] RATE,
    [System.ComponentModel.Description("应收凭证")] RECEIVABLE,
    [System.ComponentModel.Description("出库订单")] SHIPPING_ORDER,
    [System.ComponentModel.Description("智能设备任务")] DEVICE_INTERACTIVE_TASK,
    /// <summary>
    /// LOAD_ORDER is the last member at 18; adding new modules after it keeps earlier values
    /// unchanged.
    /// </summary>
    [System.ComponentModel.Description("装车订单")] LOAD_ORDER
}

/// <summary>
/// default(OperationStatus) is PartSuccess (value 0), so an unset status reads as partial success;
/// Success is 1 and Failure is 2.
/// </summary>
public enum OperationStatus
{
    [Description("部分成功")]
    PartSuccess,
    [Description("成功")]
    Success,
    [Description("失败")]
    Failure
}

/// <summary>
/// 操作记录
/// </summary>
public enum Operation
{
    /// <summary>
    /// New is 0, so it is also default(Operation).
    /// </summary>
    [Description("新建")]
    New,
    [Description("明细新建")]
    NewDetail,
    [Description("编辑")]
    Edit,
    [Description("明细编辑")]
    EditDetail,
    [Description("复制")]
    Copy,
    [Description("明细复制")]
    CopyDetail,
    [Description("删除")]
    Delete,
    [Description("明细删除")]
    DeleteDetail,
    /// <summary>
    /// NewFSTCountDetail (生成初盘明细, first-count lines) is 8 and NewRECCountDetail (生成复盘明细, recount
    /// lines) is 9.
    /// </summary>
    [Description("生成初盘明细")]
    NewFSTCountDetail,
    [Description("生成复盘明细")]
    NewRECCountDetail,
    [Description("转移")]
    Transfer,
    [Description("取消转移")]
    CancelTransfer,
    /// <summary>
    /// Allocation is 12, ManualAllocation 13 and AutoAllocation 14, so manual and automatic
    /// allocation are told apart from plain allocation.
    /// </summary>
    [Description("分配")]
    Allocation,
    [Description("手工分配")]
    ManualAllocation,
    [Description("自动分配")]
    AutoAllocation,
    [Description("取消分配")]
    CancelAllocation,
    [Description("拣货")]
    Picking,
    [Description("取消拣货")]
    CancelPicking,
    [Description("确认拣货")]
    ConfirmPicking,
    [Description("确认")]
    Confirm,
    [Description("取消确认")]
    CancelConfirm,
    /// <summary>
    /// Abolish (21) and ToVoid (53) both carry 作废 (void), so that description text maps back to two
    /// members.
    /// </summary>
    [Description("作废")]
    Abolish,

    [Description("关闭")]
    Close,

    [Description("取消关闭")]
    CancelClose,
    [Description("导入")]
    Import,
    [Description("导出")]
    Export,
    [Description("明细导入")]
    ImportDetail,
    [Description("明细导出")]
    ExportDetail,
    [Description("拆装")]
    Disassembly,
    [Description("取消拆装")]
    CancelDisassembly,
    [Description("上架")]
    Putaway,
    [Description("取消上架")]
    CancelPutaway,
    [Description("生成上架任务")]
    CreatePutawayTask,
    [Description("生成上架任务并确认")]
    CreatePutawayTaskAndConfirm,
    [Description("确认上架")]
    ConfirmPutaway,
    /// <summary>
    /// CloseCase (结案, close case, 35) is a different action from Close (关闭, close, 22).
    /// </summary>
    [Description("结案")]
    CloseCase,
    [Description("取消结案")]
    CancelCloseCase,
    [Description("整理")]
    Arrangement,
    [Description("审核")]
    Examine,
    [Description("自动审核")]
    AutoExamine,
    [Description("取消审核")]
    CancelExamine,
    [Description("组装")]
    Assemble,
    [Description("取消组装")]
    CancelAssemble,
    [Description("确认完工")]
    ConfirmCompletion,
    [Description("取消完工")]
    CancelCompletion,
    [Description("撤销费用凭证")]
    CancelInvoice,
    [Description("生成费用凭证")]
    CreateInvoice,
    [Description("合同失效")]
    InvalidContract,
    [Description("附件上传")]
    UploadAttachment,
    [Description("附件删除")]
    DeleteAttachment,
    [Description("刷新费用")]
    RefreshFee,
    [Description("提交")]
    Submit,
    [Description("撤销")]
    Revoke,
    [Description("作废")]
    ToVoid,
    [Description("取消费用检查")]
    CancelCostCheck,
    [Description("费用检查")]
    CostCheck,
    [Description("扣款")]
    Deduction,
    [Description("取消扣款")]
    CancelDeduction,
    /// <summary>
    /// UnHoldInv (解冻库存, unfreeze stock) is 58.
    /// </summary>
    [Description("解冻库存")]
    UnHoldInv,
    [Description("接口标记同步")]
    InterfaceSync,
    [Description("接口同步重置")]
    InterfaceSyncReSet,
    [Description("签收")]
    Sign,
    [Description("取消签收")]
    CancelSign,
    [Description("修改签收")]
    ModifySign,
    /// <summary>
    /// Stockup is 64, StockupConfirm (备货确认拣货, stock-up pick confirmation) is 65 and CancelStockup
    /// is 66.
    /// </summary>
    [Description("备货")]
    Stockup,
    [Description("备货确认拣货")]
    StockupConfirm,
    [Description("取消备货")]
    CancelStockup,
    /// <summary>
    /// LoadComplete is 67 and CancelLoadComplete is 68, which leaves Cancel at 69.
    /// </summary>
    [Description("装车完成")]
    LoadComplete,
    [Description("取消装车完成")]
    CancelLoadComplete,
    /// <summary>
    /// The cancel of a whole order (a cancelled disassembly order logs it), added last so no value is renumbered.
    /// </summary>
    [Description("取消")]
    Cancel,
}
