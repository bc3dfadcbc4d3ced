using SCM.RoleManage.DTO;
using SCM.WMS7.Service.BasicData.Device;
using System.ComponentModel;

namespace SCM.WMS7.Service.Tools
{
    /// <summary>
    /// 标准事件编码_前置
    /// </summary>
    public enum StandardPreEventCode
    {
        /*-----------------------------------入库类基础------------------------------------*/
        #region 入库类_入单

        /// <summary>
        /// 入库单创建
        /// </summary>
        [Description("入库单创建")]
        IN_PRE_CREATE,
        /// <summary>
        /// 入库单编辑
        /// </summary>
        [Description("入库单编辑")]
        IN_PRE_EDIT,
        /// <summary>
        /// 入库单删除
        /// </summary>
        [Description("入库单删除")]
        IN_PRE_DELETE,
        /// <summary>
        /// 入库单取消
        /// </summary>
        [Description("入库单取消")]
        IN_PRE_CANCEL,
        /// <summary>
        /// 入库单关闭
        /// </summary>
        [Description("入库单关闭")]
        IN_PRE_CLOSE,
        /// <summary>
        /// 入库明细创建
        /// </summary>
        [Description("入库明细创建")]
        IN_DETAIL_PRE_CREATE,
        #endregion

        /*-----------------------------------入库类基础------------------------------------*/
        #region 入库类_收货

        /// <summary>
        /// 收货
        /// </summary>
        [Description("收货")]
        IN_PRE_RECEIVING,

        /// <summary>
        /// 取消收货
        /// </summary>
        [Description("取消收货")]
        IN_PRE_CANCEL_RECEIVING,
        #endregion

        /*-----------------------------------入库类基础-生成上架任务---------------------------------*/
        #region 入库类_生成上架任务

        /// <summary>
        /// 生成上架任务
        /// </summary>
        [Description("生成上架任务")]
        IN_PRE_CREATE_PUTAWAY_TASK,
        #endregion

        /*-----------------------------------入库类基础-生成上架任务---------------------------------*/
        #region 入库类_批量收货到货位

        /// <summary>
        /// 批量收货到货位
        /// </summary>
        [Description("批量收货到货位")]
        IN_PRE_BATCH_RECEIVING_TO_LOC,
        #endregion

        /*-----------------------------------出库类基础------------------------------------*/

        #region 出库类_复核

        /// <summary>
        /// 容器一键复核
        /// </summary>
        [Description("容器一键复核")]
        OUT_PRE_CONTAINER_ONE_KEY_REVIEW,

        /// <summary>
        /// 出库明细创建
        /// </summary>
        [Description("出库明细创建")]
        OUT_DETAIL_PRE_CREATE,

        /// <summary>
        /// 出库明细修改
        /// </summary>
        [Description("出库明细修改")]
        OUT_DETAIL_PRE_UPDATE,

        /// <summary>
        /// 出库明细删除
        /// </summary>
        [Description("出库明细删除")]
        OUT_DETAIL_PRE_DELETE,

        /// <summary>
        /// 容器复核完成
        /// </summary>
        [Description("容器复核完成")]
        OUT_PRE_CONTAINER_OVER_REVIEW,

        /// <summary>
        /// 容器复核校验
        /// </summary>
        [Description("容器复核校验")]
        OUT_PRE_CONTAINER_REVIEW_CHECK,
        #endregion

        /*-----------------------------------费用类基础------------------------------------*/

        #region 费用类
        /// <summary>
        /// 应付凭证反审核PRE
        /// </summary>
        [Description("应付凭证反审核")]
        BILLING_PRE_PAYABLE_AUDIT,

        /// <summary>
        /// 库存转移确认PRE
        /// </summary>
        [Description("库存转移确认PRE")]
        INV_PRE_TRANSFER_CONFIRM,
        #endregion

        /*-------------------出库类----------------------*/
        #region 出库类

        /// <summary>
        /// 出库单发货
        /// </summary>
        [Description("出库单发货")]
        OUT_PRE_SHIPPING,

        /// <summary>
        /// 出库订单取消
        /// </summary>
        [Description("出库订单取消")]
        OUT_PRE_CANCEL,

        /// <summary>
        /// 出库订单签收
        /// </summary>
        [Description("出库订单签收")]
        OUT_PRE_SIGN,

        /// <summary>
        /// 应收对账单撤销批准
        /// </summary>
        [Description("应收对账单撤销批准")]
        REC_STATEMENT_P_CANCEL_APPROV,

        /// <summary>
        /// 应付对账单撤销批准
        /// </summary>
        [Description("应付对账单撤销批准")]
        PAY_STATEMENT_P_CANCEL_APPROV,
        #endregion

        /// <summary>
        /// Members here have no explicit values, so each number comes from its position in the
        /// enum. Add new codes at the end, because inserting one in the middle shifts every later
        /// value.
        /// </summary>
        [Description("出库单删除")]
        OUT_ORDER_PRE_DELETE,
    }

    /// <summary>
    /// 标准事件编码_后置
    /// </summary>
    public enum StandardPostEventCode
    {
        /*-----------------------------------入库类基础------------------------------------*/
        #region 入库类_入单

        /// <summary>
        /// 入库单创建
        /// </summary>
        [Description("入库单创建")]
        IN_POST_CREATE,

        /// <summary>
        /// 入库单编辑
        /// </summary>
        [Description("入库单编辑")]
        IN_POST_EDIT,

        /// <summary>
        /// 入库单删除
        /// </summary>
        [Description("入库单删除")]
        IN_POST_DELETE,

        /// <summary>
        /// 入库单取消
        /// </summary>
        [Description("入库单取消")]
        IN_POST_CANCEL,

        /// <summary>
        /// 入库单关闭
        /// </summary>
        [Description("入库单关闭")]
        IN_POST_CLOSE,
        #endregion

        /*-----------------------------------入库类基础------------------------------------*/
        #region 入库类_收货

        /// <summary>
        /// 收货
        /// </summary>
        [Description("收货")]
        IN_POST_RECEIVING,

        /// <summary>
        /// WMS收货完成
        /// </summary>
        [Description("WMS收货完成")]
        IN_POST_RECEIVING_COMPLETE,

        /// <summary>
        /// 取消收货
        /// </summary>
        [Description("取消收货")]
        IN_POST_CANCEL_RECEIVING,

        /// <summary>
        /// 取消收货明细
        /// </summary>
        [Description("取消收货明细")]
        IN_POST_CANCEL_RECEIVING_HISTORY,
        #endregion

        /*-----------------------------------入库类基础-生成上架任务---------------------------------*/
        #region 入库类_生成上架任务

        /// <summary>
        /// 生成上架明细
        /// </summary>
        [Description("生成上架明细")]
        IN_POST_CREATE_PUTAWAY_DETAIL,

        /// <summary>
        /// 生成上架任务
        /// </summary>
        [Description("生成上架任务")]
        IN_POST_CREATE_PUTAWAY_TASK,
        #endregion

        /*-----------------------------------入库类基础-生成盘点明细---------------------------------*/
        #region 入库类_生成盘点明细

        /// <summary>
        /// 生成初盘明细
        /// </summary>
        [Description("生成初盘明细")]
        IN_POST_INVCOUNT_CREATE_FST,

        /// <summary>
        /// 生成复盘明细
        /// </summary>
        [Description("生成复盘明细")]
        IN_POST_INVCOUNT_CREATE_REC,
        #endregion

        //-----------------------------------异常-------------------------------//

        #region 异常工单
        [Description("异常工单创建")]
        ABNORMAL_CREATE,

        /// <summary>
        /// This member has no summary, so its Description is its only readable label. The same
        /// holds for ABNORMAL_CREATE above.
        /// </summary>
        [Description("异常工单编辑")]
        ABNORMAL_EDIT,
        /// <summary>
        /// 异常工单结案
        /// </summary>
        [Description("异常工单结案")]
        ABNORMAL_CLOSE_CASE,
        #endregion

        ///*************************************出库类相关**********************************/
        #region 出库类

        /// <summary>
        /// 订单明细复核完成
        /// </summary>
        [Description("订单明细复核完成")]
        ORDER_OVER_REVIEWED,

        /// <summary>
        /// 订单取消复核
        /// </summary>
        [Description("订单取消复核")]
        ORDER_CANCEL_REVIEW,

        /// <summary>
        /// 出库单新建
        /// </summary>
        [Description("出库单新建")]
        OUT_POST_CREATE,

        /// <summary>
        /// 出库单编辑
        /// </summary>
        [Description("出库单编辑")]
        OUT_POST_EDIT,

        /// <summary>
        /// 出库单删除
        /// </summary>
        [Description("出库单删除")]
        OUT_POST_DELETE,

        /// <summary>
        /// 出库单取消
        /// </summary>
        [Description("出库单取消")]
        OUT_POST_CANCEL,

        /// <summary>
        /// 出库单关闭
        /// </summary>
        [Description("出库单关闭")]
        OUT_POST_CLOSE,

        /// <summary>
        /// 出库单分配
        /// </summary>
        [Description("出库单分配")]
        OUT_POST_ALLOCATE,

        /// <summary>
        /// 出库单发货
        /// </summary>
        [Description("出库单发货")]
        OUT_POST_SHIPPING,


        /// <summary>
        /// 出库单取消分配
        /// </summary>
        [Description("出库单取消分配")]
        OUT_POST_CANCEL_ALLOCATE,

        /// <summary>
        /// 出库单拣货
        /// </summary>
        [Description("出库单拣货")]
        OUT_POST_PICK,

        /// <summary>
        /// 出库单取消拣货
        /// </summary>
        [Description("出库单取消拣货")]
        OUT_POST_CANCEL_PICK,

        /// <summary>
        /// 出库单取消发货
        /// </summary>
        [Description("出库单取消发货")]
        OUT_POST_CANCEL_SHIPPING,

        /// <summary>
        /// 发货订单DATA
        /// </summary>
        [Description("WMS发货订单DATA")]
        SHIPPING_ORDER_DATA,

        /// <summary>
        /// 出库单重新分配
        /// </summary>
        [Description("出库单重新分配")]
        OUT_POST_RE_ALLOCATE,
        #endregion

        #region  商品货品任务下发

        /// <summary>
        /// The members in this region carry only a Description. They have no explicit numbers, so
        /// their position fixes their values, as in the rest of the enum.
        /// </summary>
        [Description("包装信息修改")]
        PACK_INFO_MODIFY,
        /// <summary>
        /// This is the goods-level counterpart of PACK_INFO_MODIFY, raised when item information
        /// changes.
        /// </summary>
        [Description("货品信息修改")]
        SKU_INFO_MODIFY,

        /// <summary>
        /// The device task codes come in plain and V2 forms, declared side by side. Each form is a
        /// separate member with its own value, so a handler for one does not fire on the other.
        /// </summary>
        [Description("任务控制台下发")]
        DEVICE_TASK_PUSH,

        /// <summary>
        /// This is the plain confirm code; its V2 form is DEVICE_TASK_EXECUTEV2 just below.
        /// </summary>
        [Description("任务控制台确认")]
        DEVICE_TASK_EXECUTE,

        /// <summary>
        /// This is a distinct V2 confirm code, not an alias of DEVICE_TASK_EXECUTE.
        /// </summary>
        [Description("任务控制台确认V2")]
        DEVICE_TASK_EXECUTEV2,

        /// <summary>
        /// This is the plain cancel code; its V2 form is DEVICE_TASK_CANCELV2.
        /// </summary>
        [Description("任务控制台取消")]
        DEVICE_TASK_CANCEL,

        /// <summary>
        /// This is a V2 cancel code, kept apart from DEVICE_TASK_CANCEL.
        /// </summary>
        [Description("任务控制台取消V2")]
        DEVICE_TASK_CANCELV2,

        /// <summary>
        /// Reset exists only as a V2 code; there is no plain counterpart.
        /// </summary>
        [Description("任务控制台状态重置V2")]
        DEVICE_TASK_REOPENV2,

        /// <summary>
        /// This is the plain create code; its V2 form is DEVICE_TASK_CREATEV2.
        /// </summary>
        [Description("任务控制台新建")]
        DEVICE_TASK_CREATE,

        /// <summary>
        /// This is a V2 create code, kept apart from DEVICE_TASK_CREATE.
        /// </summary>
        [Description("任务控制台新建V2")]
        DEVICE_TASK_CREATEV2,

        /// <summary>
        /// Send-success exists only as a V2 code, while send-failure below exists only in plain
        /// form.
        /// </summary>
        [Description("任务控制台发送成功V2")]
        DEVICE_TASK_SEND_COMPLETEDV2,

        /// <summary>
        /// Send-failure has no V2 counterpart here.
        /// </summary>
        [Description("任务控制台发送失败")]
        DEVICE_TASK_SEND_FAILED,

        /// <summary>
        /// This is the plain execution-failure code; its V2 form follows.
        /// </summary>
        [Description("任务控制台执行失败")]
        DEVICE_TASK_FAILED,

        /// <summary>
        /// This is a V2 execution-failure code, distinct from DEVICE_TASK_FAILED.
        /// </summary>
        [Description("任务控制台执行失败V2")]
        DEVICE_TASK_FAILEDV2,
        #endregion

        #region 费用类

        /// <summary>
        /// 应付凭证审核
        /// </summary>
        [Description("应付凭证审核")]
        BILLING_PAYABLE_AUDIT,

        /// <summary>
        /// 应付凭证反审核POST
        /// </summary>
        [Description("应付凭证反审核POST")]
        BILLING_POST_PAYABLE_CANCEL_AUDIT,
        #endregion

        #region 三方入口

        /// <summary>
        /// OMS订单状态更新
        /// </summary>
        [Description("OMS订单状态更新")]
        OMS_ORDER_STATUS_UPDATE,
        #endregion

        #region 货品同步

        /// <summary>
        /// 分仓货品同步
        /// </summary>
        [Description("分仓货品同步")]
        CONFIGRATION_SYNC_SKU,
        #endregion

        #region 发货拦截

        /// <summary>
        /// 发货拦截个人消息
        /// </summary>
        [Description("发货拦截个人消息")]
        SHIPPING_ORDER_INTERCEPT_PERSONAL_MSG,
        #endregion

        #region 波次

        /// <summary>
        /// 波次拣货任务拣货
        /// </summary>
        [Description("波次拣货任务拣货")]
        WAVE_PICK_TASK_PICK,

        #endregion

        #region 波次

        /// <summary>
        /// 移动单确认
        /// </summary>
        [Description("移动单确认")]
        INV_MOVE_CONFIRM,

        /// <summary>
        /// 波次单修改承运商
        /// </summary>
        [Description("波次单修改承运商")]
        WAVE_POST_MODIFY_CARRIER,

        #endregion

        #region 波次

        /// <summary>
        /// 转移单确认
        /// </summary>
        [Description("转移单确认")]
        INV_TRANSFER_CONFIRM,

        #endregion

        #region 序列号

        /// <summary>
        /// The serial number codes carry only a Description. Their values follow from their
        /// position, so keep their order when editing.
        /// </summary>
        [Description("库存序列号新增")]
        INV_SERIAL_CREATE,

        /// <summary>
        /// This is the edit counterpart of INV_SERIAL_CREATE.
        /// </summary>
        [Description("库存序列号编辑")]
        INV_SERIAL_EDIT,

        /// <summary>
        /// This is the delete counterpart of INV_SERIAL_CREATE.
        /// </summary>
        [Description("库存序列号删除")]
        INV_SERIAL_DELETE,

        /// <summary>
        /// 库存快照生成费用凭证
        /// </summary>
        [Description("库存快照生成费用凭证")]
        BILLING_INV_HISTORY_TO_INVOICE,
        #endregion

        ///*************************************出库类相关**********************************/
        #region 出库类

        /// <summary>
        /// 出库单明细新建
        /// </summary>
        [Description("出库单明细新建")]
        OUT_POST_DETAIL_CREATE,
        #endregion

        #region 费用类

        /// <summary>
        /// 生成应收费用凭证
        /// </summary>
        [Description("生成应收费用凭证")]
        BILLING_RECEIVABLE_CREATE,

        /// <summary>
        /// 应收费用凭证变更
        /// </summary>
        [Description("应收费用凭证变更")]
        BILLING_RECEIVABLE_UPDATE,

        /// <summary>
        /// 生成应付费用凭证
        /// </summary>
        [Description("生成应付费用凭证")]
        BILLING_PAYABLE_CREATE,

        /// <summary>
        /// 应付费用凭证变更
        /// </summary>
        [Description("应付费用凭证变更")]
        BILLING_PAYABLE_UPDATE,
        #endregion

        #region 工作站拣货
        /// <summary>
        /// 出库单封箱
        /// </summary>
        [Description("封箱")]
        SEAL_PACKING,
        #endregion

        #region DAS设备通讯
        /// <summary>
        /// 生成拣货任务
        /// </summary>
        [Description("生成拣货任务")]
        OUT_POST_CREATE_PICK_TASK,

        /// <summary>
        /// 工作站拣货
        /// </summary>
        [Description("工作站拣货")]
        OUT_POST_WORK_BENCH_PICK,

        /// <summary>
        /// 取消拣货任务
        /// </summary>
        [Description("取消拣货任务")]
        OUT_POST_CANCEL_PICK_TASK,
        #endregion


        /// <summary>
        /// Append new post-event codes after the last member so existing values stay unchanged.
        /// </summary>
        [Description("质检结果明细确认")]
        QC_DETAIL_HISTORY_CONFIRM,

        /// <summary>
        /// The device task completion code, in plain and V2 forms like the other device task codes.
        /// </summary>
        [Description("任务控制台完成")]
        DEVICE_TASK_COMPLETED,

        [Description("任务控制台完成V2")]
        DEVICE_TASK_COMPLETEDV2,
    }
}
