/*
 * Holds the shapes carrier JSON replies deserialize into: an envelope with a success flag, a code,
 * a message and untyped data, and the per-order waybill entries found inside data.
 */
using System;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    /// <summary>
    /// 韵达输出基类
    /// </summary>
    public class YunDaBaseResponse
    {
        public bool result { get; set; }
        public string code { get; set; }
        public string message { get; set; }
        public object data { get; set; }
    }

    public class YunDaWayBillResponse
    {
        ///// <summary>
        ///// [是]String(24) //客户要货订单单号，字母数字组合
        ///// </summary>
        public string order_serial_no { get; set; }

        ///// <summary>
        ///// [? ]String(30) //面单主单号
        ///// </summary>
        public string mail_no { get; set; }

        /// <summary>
        /// [? ]String(30)* //打印配置方案
        /// </summary>
        public string pdf_info { get; set; }
        /// <summary>
        /// ParseWebResponse counts only "1" as success.
        /// </summary>
        public string status { get; set; }
        public string msg { get; set; }
    }
}
