/*
 * Plain data shapes for a batch audit of work orders. The request carries the order number, the
 * processing type, the pass or deny status and a reason. The token type holds the fields of an
 * OAuth 2.0 token reply, and the response holds a success flag and a message. Property names are
 * lower case, exactly as written.
 */
namespace SCM.WMS7.Service.Jobs
{
    /// <summary>
    /// 作业单批量审核请求参数
    /// </summary>
    public class BatchPassOrDenyRemoteRequest
    {
        /// <summary>
        /// 订舱单/运输计划单单号
        /// </summary>
        public string transportPlanningNumber { get; set; }

        /// <summary>
        /// 处理类型:BatchAudit-批量审核、BatchDenyConfirm-批量拒单确认
        /// </summary>
        public string type { get; set; }
        /// <summary>
        /// Pass-通过、Deny-拒单
        /// </summary>
        public string wmsApproveStatus { get; set; }
        /// <summary>
        /// 理由
        /// </summary>
        public string wmsReason { get; set; }
    }

    /// <summary>
    /// 作业单批量审核 Token信息
    /// </summary>
    public class BatchPassOrDenyRemoteTokenRequest
    {
        /// <summary>
        /// Every token field, including expires_in, is held as a string.
        /// </summary>
        public string access_token { get; set; }
        public string token_type { get; set; }
        public string expires_in { get; set; }
        public string scope { get; set; }
    }

    /// <summary>
    /// 作业单批量审核返回结果
    /// </summary>
    public class BatchPassOrDenyRemoteResponse
    {
        /// <summary>
        /// 是否成功
        /// </summary>
        public bool success { get; set; }
        /// <summary>
        /// 返回消息
        /// </summary>
        public string message { get; set; }
    }
}
