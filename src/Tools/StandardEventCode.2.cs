using System.ComponentModel;

namespace SCM.WMS7.Service.Tools
{
    /// <summary>
    /// 标准事件定位代码
    /// </summary>
    public enum StandardPostEventCode
    {
        #region 入库单

        /// <summary>
        /// 入库单创建
        /// </summary>
        [Description("入库单创建")]
        IN_POST_CREATE = 0,

        /// <summary>
        /// 入库单编辑
        /// </summary>
        [Description("入库单编辑")]
        IN_POST_EDIT = 1,

        /// <summary>
        /// 入库单删除
        /// </summary>
        [Description("入库单删除")]
        IN_POST_DELETE = 2,

        /// <summary>
        /// 入库单取消
        /// </summary>
        [Description("入库单取消")]
        IN_POST_CANCEL = 3,

        /// <summary>
        /// 入库单关闭
        /// </summary>
        [Description("入库单关闭")]
        IN_POST_CLOSE = 4,

        /// <summary>
        /// 收货
        /// </summary>
        [Description("收货")]
        IN_POST_RECEIVING = 5,

        /// <summary>
        /// WMS收货完成
        /// </summary>
        [Description("WMS收货完成")]
        IN_POST_RECEIVING_COMPLETE = 6,

        /// <summary>
        /// 取消收货
        /// </summary>
        [Description("取消收货")]
        IN_POST_CANCEL_RECEIVING = 7,

        /// <summary>
        /// 取消收货明细
        /// </summary>
        [Description("取消收货明细")]
        IN_POST_CANCEL_RECEIVING_HISTORY = 8,

        /// <summary>
        /// 生成上架明细
        /// </summary>
        [Description("生成上架明细")]
        IN_POST_CREATE_PUTAWAY_DETAIL = 9,

        /// <summary>
        /// 生成上架任务
        /// </summary>
        [Description("生成上架任务")]
        IN_POST_CREATE_PUTAWAY_TASK = 10,

        /// <summary>
        /// 生成初盘明细
        /// </summary>
        [Description("生成初盘明细")]
        IN_POST_INVCOUNT_CREATE_FST = 11,

        /// <summary>
        /// 生成复盘明细
        /// </summary>
        [Description("生成复盘明细")]
        IN_POST_INVCOUNT_CREATE_REC = 12,
        #endregion

        #region 异常处理
        /// <summary>
        /// 异常工单创建
        /// </summary>
        [Description("异常工单创建")]
        ABNORMAL_CREATE = 13,

        /// <summary>
        /// 异常工单编辑
        /// </summary>
        [Description("异常工单编辑")]
        ABNORMAL_EDIT = 14,

        /// <summary>
        /// 异常工单结案
        /// </summary>
        [Description("异常工单结案")]
        ABNORMAL_CLOSE_CASE = 15,
        #endregion

        #region 出库单
        /// <summary>
        /// 订单明细复核完成
        /// </summary>
        [Description("订单明细复核完成")]
        ORDER_OVER_REVIEWED = 16,

        /// <summary>
        /// 订单取消复核
        /// </summary>
        [Description("订单取消复核")]
        ORDER_CANCEL_REVIEW = 17,

        /// <summary>
        /// 出库单新建
        /// </summary>
        [Description("出库单新建")]
        OUT_POST_CREATE = 18,

        /// <summary>
        /// 出库单编辑
        /// </summary>
        [Description("出库单编辑")]
        OUT_POST_EDIT = 19,

        /// <summary>
        /// 出库单删除
        /// </summary>
        [Description("出库单删除")]
        OUT_POST_DELETE = 20,

        /// <summary>
        /// 出库单取消
        /// </summary>
        [Description("出库单取消")]
        OUT_POST_CANCEL = 21,

        /// <summary>
        /// 出库单关闭
        /// </summary>
        [Description("出库单关闭")]
        OUT_POST_CLOSE = 22,

        /// <summary>
        /// 出库单分配
        /// </summary>
        [Description("出库单分配")]
        OUT_POST_ALLOCATE = 23,

        /// <summary>
        /// 出库单发货
        /// </summary>
        [Description("出库单发货")]
        OUT_POST_SHIPPING = 24,

        /// <summary>
        /// 出库单取消分配
        /// </summary>
        [Description("出库单取消分配")]
        OUT_POST_CANCEL_ALLOCATE = 25,

        /// <summary>
        /// 出库单拣货
        /// </summary>
        [Description("出库单拣货")]
        OUT_POST_PICK = 26,

        /// <summary>
        /// 出库单取消拣货
        /// </summary>
        [Description("出库单取消拣货")]
        OUT_POST_CANCEL_PICK = 27,

        /// <summary>
        /// 出库单取消发货
        /// </summary>
        [Description("出库单取消发货")]
        OUT_POST_CANCEL_SHIPPING = 28,

        /// <summary>
        /// WMS发货订单DATA
        /// </summary>
        [Description("WMS发货订单DATA")]
        SHIPPING_ORDER_DATA = 29,

        /// <summary>
        /// 出库单重新分配
        /// </summary>
        [Description("出库单重新分配")]
        OUT_POST_RE_ALLOCATE = 30,

        #endregion

        #region 包装
        /// <summary>
        /// 包装信息修改
        /// </summary>
        [Description("包装信息修改")]
        PACK_INFO_MODIFY = 31,
        #endregion

        #region 货品
        /// <summary>
        /// 货品信息修改
        /// </summary>
        [Description("货品信息修改")]
        SKU_INFO_MODIFY = 32,
        #endregion

        #region WES
        /// <summary>
        /// 任务控制台下发
        /// </summary>
        [Description("任务控制台下发")]
        DEVICE_TASK_PUSH = 33,

        /// <summary>
        /// 任务控制台确认
        /// </summary>
        [Description("任务控制台确认")]
        DEVICE_TASK_EXECUTE = 34,

        /// <summary>
        /// 任务控制台确认V2
        /// </summary>
        [Description("任务控制台确认V2")]
        DEVICE_TASK_EXECUTEV2 = 35,

        /// <summary>
        /// 任务控制台取消
        /// </summary>
        [Description("任务控制台取消")]
        DEVICE_TASK_CANCEL = 36,

        /// <summary>
        /// 任务控制台取消V2
        /// </summary>
        [Description("任务控制台取消V2")]
        DEVICE_TASK_CANCELV2 = 37,

        /// <summary>
        /// 任务控制台状态重置V2
        /// </summary>
        [Description("任务控制台状态重置V2")]
        DEVICE_TASK_REOPENV2 = 38,

        /// <summary>
        /// 任务控制台新建
        /// </summary>
        [Description("任务控制台新建")]
        DEVICE_TASK_CREATE = 39,

        /// <summary>
        /// 任务控制台新建V2
        /// </summary>
        [Description("任务控制台新建V2")]
        DEVICE_TASK_CREATEV2 = 40,

        /// <summary>
        /// 任务控制台发送成功V2
        /// </summary>
        [Description("任务控制台发送成功V2")]
        DEVICE_TASK_SEND_COMPLETEDV2 = 41,


        /// <summary>
        /// 任务控制台发送失败
        /// </summary>
        [Description("任务控制台发送失败")]
        DEVICE_TASK_SEND_FAILED = 42,

        /// <summary>
        /// 任务控制台执行失败
        /// </summary>
        [Description("任务控制台执行失败")]
        DEVICE_TASK_FAILED = 43,

        /// <summary>
        /// 任务控制台执行失败V2
        /// </summary>
        [Description("任务控制台执行失败V2")]
        DEVICE_TASK_FAILEDV2 = 44,

        #endregion

        /// <summary>
        /// 应付凭证审核
        /// </summary>
        [Description("应付凭证审核")]
        BILLING_PAYABLE_AUDIT = 45,

        #region 应付凭证反审核

        /// <summary>
        /// 应付凭证反审核POST
        /// </summary>
        [Description("应付凭证反审核POST")]
        BILLING_POST_PAYABLE_CANCEL_AUDIT = 46,
        #endregion

        #region OMS
        /// <summary>
        /// OMS订单状态更新
        /// </summary>
        [Description("OMS订单状态更新")]
        OMS_ORDER_STATUS_UPDATE = 47,
        #endregion

        #region 分仓货品

        /// <summary>
        /// 分仓货品同步
        /// </summary>
        [Description("分仓货品同步")]
        CONFIGRATION_SYNC_SKU = 48,

        #endregion

        #region 发货拦截个人消息

        /// <summary>
        /// 发货拦截个人消息
        /// </summary>
        [Description("发货拦截个人消息")]
        SHIPPING_ORDER_INTERCEPT_PERSONAL_MSG = 49,

        #endregion

        #region 波次拣货任务拣货
        /// <summary>
        /// 波次拣货任务拣货
        /// </summary>
        [Description("波次拣货任务拣货")]
        WAVE_PICK_TASK_PICK = 50,
        #endregion

        #region 移动单确认
        /// <summary>
        /// 移动单确认
        /// </summary>
        [Description("移动单确认")]
        INV_MOVE_CONFIRM = 51,
        #endregion

        #region 波次单修改承运商
        /// <summary>
        /// 波次单修改承运商
        /// </summary>
        [Description("波次单修改承运商")]
        WAVE_POST_MODIFY_CARRIER = 52,
        #endregion

        #region 转移单确认
        /// <summary>
        /// 转移单确认
        /// </summary>
        [Description("转移单确认")]
        INV_TRANSFER_CONFIRM = 53,
        #endregion

        #region 库存序列号事件
        /// <summary>
        /// 库存序列号新增
        /// </summary>
        [Description("库存序列号新增")]
        INV_SERIAL_CREATE = 54,

        /// <summary>
        /// 库存序列号编辑
        /// </summary>
        [Description("库存序列号编辑")]
        INV_SERIAL_EDIT = 55,

        /// <summary>
        /// 库存序列号删除
        /// </summary>
        [Description("库存序列号删除")]
        INV_SERIAL_DELETE = 56,

        #endregion

        #region 生成费用凭证

        /// <summary>
        /// 库存快照生成费用凭证
        /// </summary>
        [Description("库存快照生成费用凭证")]
        BILLING_INV_HISTORY_TO_INVOICE = 57,

        #endregion

        #region 出库单明细新建
        /// <summary>
        /// 出库单明细新建
        /// </summary>
        [Description("出库单明细新建")]
        OUT_POST_DETAIL_CREATE = 58,


        /// <summary>
        /// 生成应收费用凭证
        /// </summary>
        [Description("生成应收费用凭证")]
        BILLING_RECEIVABLE_CREATE = 59,

        /// <summary>
        /// 应收费用凭证变更
        /// </summary>
        [Description("应收费用凭证变更")]
        BILLING_RECEIVABLE_UPDATE = 60,

        /// <summary>
        /// 生成应付费用凭证
        /// </summary>
        [Description("生成应付费用凭证")]
        BILLING_PAYABLE_CREATE = 61,

        /// <summary>
        /// 应付费用凭证变更
        /// </summary>
        [Description("应付费用凭证变更")]
        BILLING_PAYABLE_UPDATE = 62,
        #endregion

        #region 封箱
        /// <summary>
        /// 封箱
        /// </summary>
        [Description("封箱")]
        SEAL_PACKING = 63,

        #endregion

        #region 拣货

        /// <summary>
        /// 生成拣货任务
        /// </summary>
        [Description("生成拣货任务")]
        OUT_POST_CREATE_PICK_TASK = 64,

        /// <summary>
        /// 工作站拣货
        /// </summary>
        [Description("工作站拣货")]
        OUT_POST_WORK_BENCH_PICK = 65,

        /// <summary>
        /// 取消拣货任务
        /// </summary>
        [Description("取消拣货任务")]
        OUT_POST_CANCEL_PICK_TASK = 66,

        #endregion

        #region 质检结果明细确认
        /// <summary>
        /// 质检结果明细确认
        /// </summary>
        [Description("质检结果明细确认")]
        QC_DETAIL_HISTORY_CONFIRM = 67,
        #endregion
    }

    /// <summary>
    /// 标准Pre事件code,若无对应事件code则需要通过scriptCode
    /// </summary>
    public enum StandardPreEventCode
    {
        #region 入库单
        #region 入库单
        /// <summary>
        /// 入库单新建
        /// </summary>
        [Description("入库单创建")]
        IN_PRE_CREATE = 0,

        /// <summary>
        /// 入库单编辑
        /// </summary>
        [Description("入库单编辑")]
        IN_PRE_EDIT = 1,

        /// <summary>
        /// 入库单删除
        /// </summary>
        [Description("入库单删除")]
        IN_PRE_DELETE = 2,

        /// <summary>
        /// 入库单取消
        /// </summary>
        [Description("入库单取消")]
        IN_PRE_CANCEL = 3,

        /// <summary>
        /// 入库单关闭
        /// </summary>
        [Description("入库单关闭")]
        IN_PRE_CLOSE = 4,
        #endregion

        #region 入库明细

        /// <summary>
        /// 入库明细创建
        /// </summary>
        [Description("入库明细创建")]
        IN_DETAIL_PRE_CREATE = 5,

        /// <summary>
        /// 收货
        /// </summary>
        [Description("收货")]
        IN_PRE_RECEIVING = 6,

        /// <summary>
        /// 取消收货
        /// </summary>
        [Description("取消收货")]
        IN_PRE_CANCEL_RECEIVING = 7,

        /// <summary>
        /// 生成上架任务
        /// </summary>
        [Description("生成上架任务")]
        IN_PRE_CREATE_PUTAWAY_TASK = 8,

        /// <summary>
        /// 批量收货到货位
        /// </summary>
        [Description("批量收货到货位")]
        IN_PRE_BATCH_RECEIVING_TO_LOC = 9,
        #endregion
        #endregion

        #region 出库单

        /// <summary>
        /// 容器一键复核
        /// </summary>
        [Description("容器一键复核")]
        OUT_PRE_CONTAINER_ONE_KEY_REVIEW = 10,

        #region 出库明细
        /// <summary>
        /// 出库明细创建
        /// </summary>
        [Description("出库明细创建")]
        OUT_DETAIL_PRE_CREATE = 11,

        /// <summary>
        /// 出库明细修改
        /// </summary>
        [Description("出库明细修改")]
        OUT_DETAIL_PRE_UPDATE = 12,

        /// <summary>
        /// 出库明细删除
        /// </summary>
        [Description("出库明细删除")]
        OUT_DETAIL_PRE_DELETE = 13,

        /// <summary>
        /// 容器复核完成
        /// </summary>
        [Description("容器复核完成")]
        OUT_PRE_CONTAINER_OVER_REVIEW = 14,

        /// <summary>
        /// 容器复核校验
        /// </summary>
        [Description("容器复核校验")]
        OUT_PRE_CONTAINER_REVIEW_CHECK = 15,
        #endregion

        #endregion

        #region 应付凭证反审核
        /// <summary>
        /// 应付凭证反审核
        /// </summary>
        [Description("应付凭证反审核")]
        BILLING_PRE_PAYABLE_AUDIT = 16,
        #endregion

        /// <summary>
        /// 库存转移确认PRE
        /// </summary>
        [Description("库存转移确认PRE")]
        INV_PRE_TRANSFER_CONFIRM = 17,

        #region 出库单
        /// <summary>
        /// 出库单发货
        /// </summary>
        [Description("出库单发货")]
        OUT_PRE_SHIPPING = 18,

        /// <summary>
        /// 出库订单取消
        /// </summary>
        [Description("出库订单取消")]
        OUT_PRE_CANCEL = 19,

        /// <summary>
        /// 出库订单签收
        /// </summary>
        [Description("出库订单签收")]
        OUT_PRE_SIGN = 20,

        #endregion

        #region 应收对账单撤销批准
        /// <summary>
        /// 应收对账单撤销批准
        /// </summary>
        [Description("应收对账单撤销批准")]
        REC_STATEMENT_P_CANCEL_APPROV = 21,
        #endregion
        #region 应付对账单撤销批准
        /// <summary>
        /// 应付对账单撤销批准
        /// </summary>
        [Description("应付对账单撤销批准")]
        PAY_STATEMENT_P_CANCEL_APPROV = 22,
        #endregion
        #region 出库单删除

        /// <summary>
        /// 出库单删除
        /// </summary>
        [Description("出库单删除")]
        OUT_ORDER_PRE_DELETE = 23
        #endregion
    }

}
