using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    /// <summary>
    /// This is the envelope shared by token replies and business replies. code and success are
    /// separate fields. A reply can have success true and still carry a code that the caller treats
    /// as a failure.
    /// </summary>
    public class KysyBaseResponseDTO
    {
        /// <summary>
        /// 返回编码 6000:客户禁用 6001加密不正确 6002传入参数异常/传输类型不正确 6003 Token无效 9000公共错误 4000 调用太频繁,被限流了 ，参见：系统级状态码
        /// </summary>
        public int code { get; set; }
        /// <summary>
        /// 返回信息
        /// </summary>
        public string msg { get; set; }
        /// <summary>
        /// traceId
        /// </summary>
        public string traceId { get; set; }
        /// <summary>
        /// 响应结果是否正常
        /// </summary>
        public bool success { get; set; }
    }
    /// <summary>
    /// This is the business reply of the batch order call. Its data holds per-order results.
    /// </summary>
    public class BusinessResponseDTO : KysyBaseResponseDTO
    {
        /// <summary>
        /// This can be null on error replies. The response parser reads only the base fields.
        /// </summary>
        public KysyReponseDto data { get; set; }
    }

    /// <summary>
    /// Each order submitted in a batch appears in either success or failure, and total holds the
    /// counts of each.
    /// </summary>
    public class KysyReponseDto
    {
        /// <summary>
        /// 处理结果信息
        /// </summary>
        public KysyReponseTotal total { get; set; }
        /// <summary>
        /// 获取订单页面
        /// </summary>
        public string confirmUrl { get; set; }
        /// <summary>
        /// 成功订单列表
        /// </summary>
        public List<KysyReponseSuccess> success { get; set; }
        /// <summary>
        /// 失败订单列表
        /// </summary>
        public List<KysyReponseFailure> failure { get; set; }
    }
    /// <summary>
    /// 失败订单列表
    /// </summary>
    public class KysyReponseFailure
    {
        /// <summary>
        /// 业务错误码
        /// </summary>
        public long code { get; set; }
        /// <summary>
        /// 业务错误描述
        /// </summary>
        public string message { get; set; }
        /// <summary>
        /// 处理失败的订单的ID
        /// </summary>
        public string orderId { get; set; }
        /// <summary>
        /// 第三方系统逻辑运单号
        /// </summary>
        public string targetId { get; set; }
    }
    /// <summary>
    /// 成功订单列表
    /// </summary>
    public class KysyReponseSuccess
    {
        /// <summary>
        /// 订单ID
        /// </summary>
        public string orderId { get; set; }
        /// <summary>
        /// 运单号
        /// </summary>
        public string waybillNumber { get; set; }
        /// <summary>
        /// 打印运单号
        /// </summary>
        public string printWaybillNumber { get; set; }
        /// <summary>
        /// 水印
        /// </summary>
        public string watermark { get; set; }
        /// <summary>
        /// 打印子运单号，只有总运单才有
        /// </summary>
        public List<string> printChildWaybillNumber { get; set; }
        /// <summary>
        /// 寄件人网点
        /// </summary>
        public string senderAreaCode { get; set; }
        /// <summary>
        /// 收件人网点
        /// </summary>
        public string areaCode { get; set; }
        /// <summary>
        /// 目的地机场
        /// </summary>
        public string destinationAirport { get; set; }
        /// <summary>
        /// 目的地营运部
        /// </summary>
        public string destinationOperationDepartment { get; set; }
        /// <summary>
        /// 收件人（大区）调度
        /// </summary>
        public string firstDistribution { get; set; }
        /// <summary>
        /// 收件人服务网点
        /// </summary>
        public string consigneeNetWork { get; set; }
        /// <summary>
        /// 收件人（省级）调度
        /// </summary>
        public string outboundAllocation { get; set; }
        /// <summary>
        /// 落地配/所属网点编码
        /// </summary>
        public string network { get; set; }
        /// <summary>
        /// 航班落地配
        /// </summary>
        public string flightsPlateNumber { get; set; }
        /// <summary>
        /// 是否紧急件
        /// </summary>
        public string urgentFlag { get; set; }
        /// <summary>
        /// 服务模式
        /// </summary>
        public string serviceMode { get; set; }
        /// <summary>
        /// 标识码
        /// </summary>
        public List<string> subpartIdentification { get; set; }
        /// <summary>
        /// 三方时效码
        /// </summary>
        public string threeCode { get; set; }
        /// <summary>
        /// 三段式地址码识别码
        /// </summary>
        public string identification { get; set; }
        /// <summary>
        /// 小件标识
        /// </summary>
        public string smallBoxflag { get; set; }
        /// <summary>
        ///  大区
        /// </summary>
        public string regionName { get; set; }
    }
    /// <summary>
    /// 处理结果信息
    /// </summary>
    public class KysyReponseTotal
    {
        /// <summary>
        /// 成功数量
        /// </summary>
        public long successTotal { get; set; }
        /// <summary>
        /// 未确认数量
        /// </summary>
        public long unconfirmTotal { get; set; }
        /// <summary>
        /// 失败数量
        /// </summary>
        public long failureTotal { get; set; }
    }

    /// <summary>
    /// This is the token and refresh reply. Its data is what gets cached per warehouse and
    /// interface.
    /// </summary>
    public class KysyTokenResponseDTO : KysyBaseResponseDTO
    {
        /// <summary>
        /// Token信息
        /// </summary>
        public TokenDTO data { get; set; }
    }
    /// <summary>
    /// This is the shape stored in the cache. The token and refresh_token come from the carrier,
    /// and pullTokenTime is added locally.
    /// </summary>
    public class TokenDTO
    {
        /// <summary>
        /// TOKEN
        /// </summary>
        public string token { get; set; }

        /// <summary>
        /// 有效时间 单位：秒;7200秒
        /// </summary>
        public int expire_time { get; set; }

        /// <summary>
        /// 刷新Token，30天
        /// </summary>
        public string refresh_token { get; set; }
        /// <summary>
        /// This is set locally when the token is cached and is not sent by the carrier. Adding
        /// expire_time seconds to it gives the expiry, for example 09:00 + 7200 s = 11:00.
        /// </summary>
        public DateTime pullTokenTime { get; set; }
    }
}
