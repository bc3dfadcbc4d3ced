using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.OperationLog
{
    /// <summary>
    /// Members carry no explicit values, so each member's number is its position: New is 0,
    /// NewDetail 1, Edit 2. Adding a member anywhere but the end, or reordering, renumbers every
    /// later member. That changes the meaning of any value already stored or sent as a number. The
    /// Description attribute holds the display text. Abolish and ToVoid share the same text, so
    /// mapping a description back to a member is not one-to-one.
    /// </summary>
    public enum Operation
    {
        /// <summary>
        /// 新建
        /// </summary>
        [System.ComponentModel.Description("新建")]
        New,

        /// <summary>
        /// 明细新建
        /// </summary>
        [System.ComponentModel.Description("明细新建")]
        NewDetail,

        /// <summary>
        /// 编辑
        /// </summary>
        [System.ComponentModel.Description("编辑")]
        Edit,

        /// <summary>
        /// 明细编辑
        /// </summary>
        [System.ComponentModel.Description("明细编辑")]
        EditDetail,

        /// <summary>
        /// 复制
        /// </summary>
        [System.ComponentModel.Description("复制")]
        Copy,

        /// <summary>
        /// 明细复制
        /// </summary>
        [System.ComponentModel.Description("明细复制")]
        CopyDetail,

        /// <summary>
        /// 删除
        /// </summary>
        [System.ComponentModel.Description("删除")]
        Delete,

        /// <summary>
        /// 明细删除
        /// </summary>
        [System.ComponentModel.Description("明细删除")]
        DeleteDetail,

        /// <summary>
        /// 生成初盘明细
        /// </summary>
        [System.ComponentModel.Description("生成初盘明细")]
        NewFSTCountDetail,

        /// <summary>
        /// 生成复盘明细
        /// </summary>
        [System.ComponentModel.Description("生成复盘明细")]
        NewRECCountDetail,

        /// <summary>
        /// 转移
        /// </summary>
        [System.ComponentModel.Description("转移")]
        Transfer,

        /// <summary>
        /// 取消转移
        /// </summary>
        [System.ComponentModel.Description("取消转移")]
        CancelTransfer,

        /// <summary>
        /// 分配
        /// </summary>
        [System.ComponentModel.Description("分配")]
        Allocation,

        /// <summary>
        /// 手工分配
        /// </summary>
        [System.ComponentModel.Description("手工分配")]
        ManualAllocation,

        /// <summary>
        /// 自动分配
        /// </summary>
        [System.ComponentModel.Description("自动分配")]
        AutoAllocation,

        /// <summary>
        /// 取消分配
        /// </summary>
        [System.ComponentModel.Description("取消分配")]
        CancelAllocation,

        /// <summary>
        /// 拣货
        /// </summary>
        [System.ComponentModel.Description("拣货")]
        Picking,

        /// <summary>
        /// 取消拣货
        /// </summary>
        [System.ComponentModel.Description("取消拣货")]
        CancelPicking,

        /// <summary>
        /// 确认拣货
        /// </summary>
        [System.ComponentModel.Description("确认拣货")]
        ConfirmPicking,

        /// <summary>
        /// 确认
        /// </summary>
        [System.ComponentModel.Description("确认")]
        Confirm,

        /// <summary>
        /// 取消确认
        /// </summary>
        [System.ComponentModel.Description("取消确认")]
        CancelConfirm,

        /// <summary>
        /// 作废
        /// </summary>
        [System.ComponentModel.Description("作废")]
        Abolish,

        /// <summary>
        /// 关闭
        /// </summary>
        [System.ComponentModel.Description("关闭")]
        Close,

        /// <summary>
        /// 取消关闭
        /// </summary>
        [System.ComponentModel.Description("取消关闭")]
        CancelClose,

        /// <summary>
        /// 导入
        /// </summary>
        [System.ComponentModel.Description("导入")]
        Import,

        /// <summary>
        /// 导出
        /// </summary>
        [System.ComponentModel.Description("导出")]
        Export,

        /// <summary>
        /// 明细导入
        /// </summary>
        [System.ComponentModel.Description("明细导入")]
        ImportDetail,

        /// <summary>
        /// 明细导出
        /// </summary>
        [System.ComponentModel.Description("明细导出")]
        ExportDetail,

        /// <summary>
        /// 拆装
        /// </summary>
        [System.ComponentModel.Description("拆装")]
        Disassembly,

        /// <summary>
        /// 取消拆装
        /// </summary>
        [System.ComponentModel.Description("取消拆装")]
        CancelDisassembly,

        /// <summary>
        /// 上架
        /// </summary>
        [System.ComponentModel.Description("上架")]
        Putaway,

        /// <summary>
        /// 取消上架
        /// </summary>
        [System.ComponentModel.Description("取消上架")]
        CancelPutaway,

        /// <summary>
        /// 生成上架任务
        /// </summary>
        [System.ComponentModel.Description("生成上架任务")]
        CreatePutawayTask,

        /// <summary>
        /// 生成上架任务并确认
        /// </summary>
        [System.ComponentModel.Description("生成上架任务并确认")]
        CreatePutawayTaskAndConfirm,

        /// <summary>
        /// 确认上架
        /// </summary>
        [System.ComponentModel.Description("确认上架")]
        ConfirmPutaway,

        /// <summary>
        /// 结案
        /// </summary>
        [System.ComponentModel.Description("结案")]
        CloseCase,

        /// <summary>
        /// 取消结案
        /// </summary>
        [System.ComponentModel.Description("取消结案")]
        CancelCloseCase,

        /// <summary>
        /// 整理
        /// </summary>
        [System.ComponentModel.Description("整理")]
        Arrangement,

        /// <summary>
        /// 审核
        /// </summary>
        [System.ComponentModel.Description("审核")]
        Examine,

        /// <summary>
        /// 自动审核
        /// </summary>
        [System.ComponentModel.Description("自动审核")]
        AutoExamine,

        /// <summary>
        /// 取消审核
        /// </summary>
        [System.ComponentModel.Description("取消审核")]
        CancelExamine,

        /// <summary>
        /// 组装
        /// </summary>
        [System.ComponentModel.Description("组装")]
        Assemble,

        /// <summary>
        /// 取消组装
        /// </summary>
        [System.ComponentModel.Description("取消组装")]
        CancelAssemble,

        /// <summary>
        /// 确认完工
        /// </summary>
        [System.ComponentModel.Description("确认完工")]
        ConfirmCompletion,

        /// <summary>
        /// 取消完工
        /// </summary>
        [System.ComponentModel.Description("取消完工")]
        CancelCompletion,

        /// <summary>
        /// 撤销费用凭证
        /// </summary>
        [System.ComponentModel.Description("撤销费用凭证")]
        CancelInvoice,

        /// <summary>
        /// 生成费用凭证
        /// </summary>
        [System.ComponentModel.Description("生成费用凭证")]
        CreateInvoice,

        /// <summary>
        /// 合同失效
        /// </summary>
        [System.ComponentModel.Description("合同失效")]
        InvalidContract,

        /// <summary>
        /// 附件上传
        /// </summary>
        [System.ComponentModel.Description("附件上传")]
        UploadAttachment,

        /// <summary>
        /// 附件删除
        /// </summary>
        [System.ComponentModel.Description("附件删除")]
        DeleteAttachment,

        /// <summary>
        /// 刷新费用
        /// </summary>
        [System.ComponentModel.Description("刷新费用")]
        RefreshFee,

        /// <summary>
        /// 提交
        /// </summary>
        [System.ComponentModel.Description("提交")]
        Submit,

        /// <summary>
        /// 撤销
        /// </summary>
        [System.ComponentModel.Description("撤销")]
        Revoke,

        /// <summary>
        /// 作废
        /// </summary>
        [System.ComponentModel.Description("作废")]
        ToVoid,

        /// <summary>
        /// 取消费用检查
        /// </summary>
        [System.ComponentModel.Description("取消费用检查")]
        CancelCostCheck,

        /// <summary>
        /// 费用检查
        /// </summary>
        [System.ComponentModel.Description("费用检查")]
        CostCheck,

        /// <summary>
        /// 扣款
        /// </summary>
        [System.ComponentModel.Description("扣款")]
        Deduction,

        /// <summary>
        /// 取消扣款
        /// </summary>
        [System.ComponentModel.Description("取消扣款")]
        CancelDeduction,

        /// <summary>
        /// 解冻库存
        /// </summary>
        [System.ComponentModel.Description("解冻库存")]
        UnHoldInv,

        /// <summary>
        /// 接口标记同步
        /// </summary>
        [System.ComponentModel.Description("接口标记同步")]
        InterfaceSync,

        /// <summary>
        /// 接口同步重置
        /// </summary>
        [System.ComponentModel.Description("接口同步重置")]
        InterfaceSyncReSet,

        /// <summary>
        /// 签收
        /// </summary>
        [System.ComponentModel.Description("签收")]
        Sign,

        /// <summary>
        /// 取消签收
        /// </summary>
        [System.ComponentModel.Description("取消签收")]
        CancelSign,

        /// <summary>
        /// 修改签收
        /// </summary>
        [System.ComponentModel.Description("修改签收")]
        ModifySign,

        /// <summary>
        /// 备货
        /// </summary>
        [System.ComponentModel.Description("备货")]
        Stockup,
        /// <summary>
        /// 备货确认拣货
        /// </summary>
        [System.ComponentModel.Description("备货确认拣货")]
        StockupConfirm,
        /// <summary>
        /// 取消备货
        /// </summary>
        [System.ComponentModel.Description("取消备货")]
        CancelStockup,

        /// <summary>
        /// 装车完成
        /// </summary>
        [System.ComponentModel.Description("装车完成")]
        LoadComplete,

        /// <summary>
        /// 取消装车完成
        /// </summary>
        [System.ComponentModel.Description("取消装车完成")]
        CancelLoadComplete
    }
    /// <summary>
    /// Values also follow declaration order, with TRANSFER at 0, MOVE at 1 and LOAD_ORDER last, so
    /// new modules go at the end. Member names mix upper-case and mixed-case styles. Anything that
    /// parses a module from its name must match the exact spelling, since enum name parsing is
    /// case-sensitive by default.
    /// </summary>
    public enum OperationModule
    {
        /// <summary>
        /// 库存转移
        /// </summary>
        [System.ComponentModel.Description("库存转移")]
        TRANSFER,

        /// <summary>
        /// 库存移动
        /// </summary>
        [System.ComponentModel.Description("库存移动")]
        MOVE,

        /// <summary>
        /// 库存盘点
        /// </summary>
        [System.ComponentModel.Description("库存盘点")]
        COUNT,

        /// <summary>
        /// 货权转移
        /// </summary>
        [System.ComponentModel.Description("货权转移")]
        OTRANSFER,

        /// <summary>
        /// 货品
        /// </summary>
        [System.ComponentModel.Description("货品")]
        SKU,

        /// <summary>
        /// 拆装工作单
        /// </summary>
        [System.ComponentModel.Description("拆装工作单")]
        DISASSEMBLY,

        /// <summary>
        /// 增值服务单
        /// </summary>
        [System.ComponentModel.Description("增值服务单")]
        VAS,

        /// <summary>
        /// 组装工作单
        /// </summary>
        [System.ComponentModel.Description("组装工作单")]
        ASSEMBLY,

        /// <summary>
        /// 异常工作单
        /// </summary>
        [System.ComponentModel.Description("异常工作单")]
        ABNORMAL,

        /// <summary>
        /// 库存调整
        /// </summary>
        [System.ComponentModel.Description("库存调整")]
        ADJUSTMENT,

        /// <summary>
        /// 整理单
        /// </summary>
        [System.ComponentModel.Description("整理单")]
        ARRANGE,

        /// <summary>
        /// 生产报废单
        /// </summary>
        [System.ComponentModel.Description("生产报废单")]
        ProduceScrap,

        /// <summary>
        /// 合同
        /// </summary>
        [System.ComponentModel.Description("合同")]
        CONTRACT,

        /// <summary>
        /// 应付凭证
        /// </summary>
        [System.ComponentModel.Description("应付凭证")]
        PAYABLE,

        /// <summary>
        /// 合同费率
        /// </summary>
        [System.ComponentModel.Description("合同费率")]
        RATE,

        /// <summary>
        /// 应收凭证
        /// </summary>
        [System.ComponentModel.Description("应收凭证")]
        RECEIVABLE,

        /// <summary>
        /// 出库订单
        /// </summary>
        [System.ComponentModel.Description("出库订单")]
        SHIPPING_ORDER,
        /// <summary>
        /// 智能设备任务
        /// </summary>
        [System.ComponentModel.Description("智能设备任务")]
        DEVICE_INTERACTIVE_TASK,

        /// <summary>
        /// 装车订单
        /// </summary>
        [System.ComponentModel.Description("装车订单")]
        LOAD_ORDER
    }

    /// <summary>
    /// 操作状态
    /// </summary>
    public enum OperationStatus
    {

        /// <summary>
        /// 部分成功
        /// </summary>
        [System.ComponentModel.Description("部分成功")]
        PartSuccess,
        /// <summary>
        /// 成功
        /// </summary>
        [System.ComponentModel.Description("成功")]
        Success,

        /// <summary>
        /// 失败
        /// </summary>
        [System.ComponentModel.Description("失败")]
        Failure
    }
}
