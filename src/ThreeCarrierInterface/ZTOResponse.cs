using System;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    /// <summary>
    /// Reply to the order-creation call; status decides success, and message carries the failure
    /// text.
    /// </summary>
    public class ZTOResponse
    {
        /// <summary>
        /// 返回信息
        /// </summary>
        public string message { get; set; }
        /// <summary>
        /// 响应码
        /// </summary>
        public string statusCode { get; set; }
        /// <summary>
        /// 是否成功
        /// </summary>
        public Boolean status { get; set; }
        /// <summary>
        /// Holds the waybill data; GetWayBill reads billCode from it once status is true.
        /// </summary>
        public OrderOutput result { get; set; }
    }

    public class OrderOutput {
        /// <summary>
        /// Null when the carrier sends no mark data; the UDF fields are then left unchanged.
        /// </summary>
        public BigMarkInfoOutput bigMarkInfo { get; set; }
        /// <summary>
        /// 校验码
        /// </summary>
        public string verifyCode { get; set; }
        /// <summary>
        /// 三段码
        ///在电子面单级别为7.0.用于分拣（电子面单）
        /// 是否必须 N
        /// 示例值
        /// </summary>
        public string siteCode { get; set; }
        /// <summary>
        /// 三段码内容
        /// 是否必须 N
        /// 示例值
        /// </summary>
    
        public string SiteName { get; set; }
    

        /// <summary>
        /// 标志签收信息对象
        /// 是否必须 N
        /// 示例值
        /// </summary>
        public SignBillInfo signBillInfo { get; set; }

        /// <summary>
        /// 中通分配的订单单号。
        /// 长度范围：1ˉ30
        /// 是否必须	Y
        /// 示例值	5422330674593788912
        /// </summary>
        public string orderCode { get; set; }
        /// <summary>
        /// 若下单需要合包号，则返回订单号+合包号，若不需要合包号，则返回billCode
        /// 示例值	786000005603661-769101925
        /// </summary>
        public string billCode { get; set; }
        /// <summary>
        /// 渠道客户的订单号。
        /// 长度范围：1ˉ64
        /// 是否必须	Y
        /// 示例值	ODD504081615570ODD2
        /// </summary>
        public string partnerOrderCode { get; set; }
    }
    //大头笔
    public class BigMarkInfoOutput {
        /// <summary>
        ///小格口编码
        ///在电子面单级别为5，7.0.用于分拣（电子面单）
        /// 是否必须: N
        /// 长度: 1-10
        ///示例值（例）: 111111111
        /// </summary>
        public string bagAddr { get; set; }
        /// <summary>
        ///大头笔
        ///在电子面单级别为5，7.0.用于分拣（电子面单）
        /// 是否必须: N
        /// 长度: 1-10
        ///示例值（例）: 111111111
        /// </summary>
    
        public string mark { get; set; }
    }
    //标志签收信息
    public class SignBillInfo
    {
        /// <summary>
        /// 运单号
        /// </summary>
    
        public string billCode { get; set; }
        /// <summary>
        ///正向订单号
        ///标志签收完成，回调接口orderNotice地orderCode值
        /// </summary>
    
        public string orderCode { get; set; }
        
    }
        
}
