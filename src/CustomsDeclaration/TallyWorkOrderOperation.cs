using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    #region 理货加工单相关操作

    /// <summary>
    /// 理货加工单相关操作
    /// </summary>
    public static class TallyWorkOrderOperation
    {
        /// <summary>
        /// 创建理货加工单
        /// </summary>
        public static readonly string Tally_Work_Create = C.R("理货加工单执行新建");

        /// <summary>
        /// 编辑理货加工单
        /// </summary>
        public static readonly string Tally_Work_Update = C.R("理货加工单执行编辑");

        /// <summary>
        /// 理货加工单制单
        /// </summary>
        public static readonly string Tally_Work_Order_Create = C.R("理货加工单执行制单");

        /// <summary>
        /// 撤销理货加工单制单
        /// </summary>
        public static readonly string Revoke_Tally_Work_Order = C.R("理货加工单执行撤销制单");

        /// <summary>
        /// 理货加工单理货
        /// </summary>
        public static readonly string Tally_Work_Order_Tallying = C.R("理货加工单执行理货");

        /// <summary>
        /// 撤销制单
        /// </summary>
        public static readonly string Revoke_Revoke_Order = C.R("理货加工单执行撤销制单");

        /// <summary>
        /// 撤销理货加工单理货
        /// </summary>
        public static readonly string Revoke_Tally_Work_Order_Tallying = C.R("理货加工单执行撤销理货");

        /// <summary>
        /// 理货加工单复核
        /// </summary>
        public static readonly string Tally_Work_Order_Review = C.R("理货加工单执行复核");

        /// <summary>
        /// 撤销理货加工单复核
        /// </summary>
        public static readonly string Revoke_Tally_Work_Order_Review = C.R("理货加工单执行撤销复核");

        /// <summary>
        /// 理货加工单FQC
        /// </summary>
        public static readonly string Tally_Work_Order_FQC = C.R("理货加工单执行FQC");

        /// <summary>
        /// 撤销理货加工单FQC
        /// </summary>
        public static readonly string Revoke_Tally_Work_Order_FQC = C.R("理货加工单执行撤销FQC");

        /// <summary>
        /// 理货加工单称重
        /// </summary>
        public static readonly string Tally_Work_Order_Weight = C.R("理货加工单执行称重");

        /// <summary>
        /// 撤销理货加工单称重
        /// </summary>
        public static readonly string Revoke_Tally_Work_Order_Weight = C.R("理货加工单执行撤销称重");

        /// <summary>
        /// 理货加工单关闭
        /// </summary>
        public static readonly string Tally_Work_Order_Close = C.R("理货加工单执行关闭");

        /// <summary>
        /// 撤销理货加工单关闭
        /// </summary>
        public static readonly string Revoke_Tally_Work_Order_Close = C.R("理货加工单执行取消关闭");

        /// <summary>
        /// 理货加工单备货
        /// </summary>
        public static readonly string Tally_Work_Order_Stockup = C.R("理货加工单执行备货");

        /// <summary>
        /// 撤销理货加工单备货
        /// </summary>
        public static readonly string Revoke_Tally_Work_Order_Stockup = C.R("理货加工单执行取消备货");

        /// <summary>
        /// 理货加工单分配
        /// </summary>
        public static readonly string Tally_Work_Order_Allocate = C.R("理货加工单执行分配");

        /// <summary>
        ///撤销理货加工单分配
        /// </summary>
        public static readonly string Revoke_Tally_Work_Order_Allocate = C.R("理货加工单执行取消分配");

        /// <summary>
        /// 理货加工单拣货
        /// </summary>
        public static readonly string Tally_Work_Order_Pick = C.R("理货加工单执行拣货");

        /// <summary>
        ///撤销理货加工单拣货
        /// </summary>
        public static readonly string Revoke_Tally_Work_Order_Pick = C.R("理货加工单执行取消拣货");

        /// <summary>
        /// 理货加工单发货
        /// </summary>
        public static readonly string Tally_Work_Order_Shipping = C.R("理货加工单执行发货");

        /// <summary>
        /// 撤销理货加工单发货
        /// </summary>
        public static readonly string Revoke_Tally_Work_Order_Shipping = C.R("理货加工单执行取消发货");
    }

    #endregion

    #region work_order_pre事件

    /// <summary>
    /// work_order_pre 事件
    /// </summary>
    public static class WorkOrderPreEventCode
    {
        /// <summary>
        /// 撤销制单前
        /// </summary>
        public static string WORK_ORDER_PRE_REVOKE_MAKE = "撤销制单";
        /// <summary>
        /// 撤销理货
        /// </summary>
        public static string WORK_ORDER_PRE_REVOKE_TALLY = "撤销理货";
        /// <summary>
        /// 撤销复核
        /// </summary>
        public static string WORK_ORDER_PRE_REVOKE_REVIEW = "撤销复核";
        /// <summary>
        /// 撤销FQC
        /// </summary>
        public static string WORK_ORDER_PRE_REVOKE_FQC = "撤销FQC";
    }
    #endregion

    #region work_order事件

    /// <summary>
    /// work_order事件
    /// </summary>
    public static class WorkOrderEventCode
    {
        /// <summary>
        /// 撤销制单
        /// </summary>
        public static string WORK_ORDER_REVOKE_MAKE = "撤销制单";
        /// <summary>
        /// 撤销理货
        /// </summary>
        public static string WORK_ORDER_REVOKE_TALLY = "撤销理货";
        /// <summary>
        /// 撤销复核
        /// </summary>
        public static string WORK_ORDER_REVOKE_REVIEW = "撤销复核";
        /// <summary>
        /// 撤销FQC
        /// </summary>
        public static string WORK_ORDER_REVOKE_FQC = "撤销FQC";
    }
    #endregion
}
