/*
 * Describes the shape of an XML reply from SF Express so that XmlSerializer can map it onto
 * objects: a Response root with Head text, an optional ERROR element, and a Body holding order,
 * route and sub-waybill replies.
 */
using System;
using System.Xml.Serialization;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    /// <summary>
    ///  <?xml version="1.0" encoding="UTF-8" standalone="yes"?>
    ///  <Response service = "OrderService" >
    ///  < Head > OK </ Head >
    ///  < Body orderid = "ORDER0001" filter_result = "1" origincode = "791" originwebsiteno = "" prescription_result ="" destcode= "AEI" mailno = "791000000001" routelabelno = "" return_tracking_no = "" originaddr = "" rls_gettime = "" rls_paytime = "" vipspceial_code = "" >
    ///  < rls_info rls_errormsg = "" invoke_result="00"  rls_code="">
    ///  < rls_detail error_msg = "" rls_task_no = "" resend_tag = ""  />
    ///  </ rls_info >
    ///  </ Body >
    ///  </ Response >
    /// </summary>
    [Serializable]
    [XmlRoot("Response")]
    public class SfExpressResponse
    {
        /// <summary>
        /// Has no attribute, so it maps to a child element named Head, such as "OK".
        /// </summary>
        public string Head { get; set; }

        /// <summary>
        /// Stays null when the reply has no ERROR element.
        /// </summary>
        [XmlElement(ElementName = "ERROR")]
        public ERROR error { get; set; }

        /// <summary>
        /// Stays null when the reply has no Body element.
        /// </summary>
        [XmlElement(ElementName = "Body")]
        public Body body { get; set; }

        /// <summary>
        /// A public field, so XmlSerializer treats it as an optional element; when it is absent,
        /// the initial value 1 remains.
        /// </summary>
        public long serialVersionUID = 1L;
    }

    [Serializable]
    [XmlRoot("ERROR")]
    public class ERROR
    {
        /// <summary>
        /// Read from the ERROR element's code attribute, while the element's inner text goes to
        /// text.
        /// </summary>
        [XmlAttribute]
        public string code { get; set; }
        [XmlText]
        public string text { get; set; }
    }

    [Serializable]
    public class Body
    {
        /// <summary>
        /// Pre-creating the child objects means that any child element missing from the reply
        /// leaves an empty object rather than null.
        /// </summary>
        public Body()
        {
            this.OrderResponse = new OrderResponse();
            this.RouteResponse = new RouteResponse();
            this.OrderZdNodeResponse = new OrderZDNodeResponse();
        }

        [XmlElement(ElementName = "OrderResponse")]
        public OrderResponse OrderResponse { get; set; }

        [XmlElement(ElementName = "RouteResponse")]
        public RouteResponse RouteResponse { get; set; }

        [XmlElement(ElementName = "OrderZDResponse")]
        public OrderZDNodeResponse OrderZdNodeResponse { get; set; }

    }

    /// <summary>
    /// The Body maps its OrderZDResponse element to this wrapper, which expects a nested
    /// OrderZDResponse element inside it.
    /// </summary>
    [Serializable]
    public class OrderZDNodeResponse
    {
        [XmlElement(ElementName = "OrderZDResponse")]
        public OrderZDResponse OrderZdResponse { get; set; }
    }

    [Serializable]
    public class OrderZDResponse
    {
        [XmlAttribute("orderid")]
        public string orderid { get; set; }//订单号

        [XmlAttribute("main_mailno")]
        public string main_mailno { get; set; }//母单号

        [XmlAttribute("mailno_zd")]
        public string mailno_zd { get; set; }//子单号
    }

    /// <summary>
    /// Reads the order fields from attributes of the OrderResponse element.
    /// </summary>
    [Serializable]
    public class OrderResponse
    {
        [XmlAttribute("orderid")]
        public string orderid { get; set; }//订单号

        [XmlAttribute("mailno")]
        public string mailno { get; set; }//顺丰运单号

        [XmlAttribute("return_tracking_no")]
        public string return_tracking_no { get; set; }//顺丰路由标签号

        [XmlAttribute("origincode")]
        public string origincode { get; set; }//原寄地代码

        [XmlAttribute("destcode")]
        public string destcode { get; set; }//目的地代码

        [XmlAttribute("filter_result")]
        public string filter_result { get; set; }//筛单结果

        /// <summary>
        /// Stays null when the element has no rls_info child.
        /// </summary>
        [XmlElement(ElementName = "rls_info")]
        public rls_info rlsInfo { get; set; }
    }

    [Serializable]
    public class rls_info
    {
        [XmlAttribute("rls_errormsg")]
        public string rls_errormsg { get; set; }//客户取件单号错误信息(发起查询失败，具体错误情况请参考错误代码表)

        [XmlAttribute("invoke_result")]
        public string invoke_result { get; set; }//客户取件下单结果（00：下单成功，01：下单失败，99：下单数值超出最大范围）

        [XmlAttribute("rls_code")]
        public string rls_code { get; set; }//客户取件单号错误码

        /// <summary>
        /// Maps the nested rls_detail element.
        /// </summary>
        [XmlElement(ElementName = "rls_detail")]
        public rls_detail rls_detail { get; set; }
    }
}
