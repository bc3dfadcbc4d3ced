using Newtonsoft.Json;
using System.Collections.Generic;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    /// <summary>
    /// Fields shared by every request to this carrier.
    /// </summary>
    public class DWBaseRequest
    {
        /// <summary>
        /// 商户唯一编码
        /// </summary>
        public string app_key { get; set; }

        /// <summary>
        /// 商户的密钥
        /// </summary>
        public string access_token { get; set; }

        //接口编译为10位时间戳
        public long timestamp { get; set; }

        /// <summary>
        /// MD5加密
        /// </summary>
        public string sign { get; set; }
    }

    /// <summary>
    /// Waybill number request. Every writable field that is not empty goes into the sign.
    /// </summary>
    public class DWWaybillNoRequest : DWBaseRequest
    {
        /// <summary>
        /// 商户订单号或订单链接 (参数三选一)，支持淘宝的订单链接
        /// </summary>
        public string order_no { get; set; }
        /// <summary>
        /// 充值的方式充值规定为1(固定值),未充值订单返回2265
        /// </summary>
        public int type { get; set; }

        /// <summary>
        /// 兼容多个订单号
        /// </summary>
        public List<string> order_no_list { get; set; }

        /// <summary>
        /// 时间 2020-07-14 10:15:50
        /// </summary>
        public string scan_time { get; set; }

        /// <summary>
        /// 批次号
        /// </summary>
        public string batch_no { get; set; }
    }
}
