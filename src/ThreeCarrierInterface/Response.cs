/*
 * Declares XML-serialization shapes for carrier replies: rls_detail carries routing-label fields
 * as XML attributes, while RouteResponse holds a mail number and a list of Route entries, each
 * with an accept time, remark and operation code. The types only hold data, and binding comes
 * entirely from XmlSerializer conventions and attributes. Renaming a property in RouteResponse or
 * Route changes the element name it expects, because those carry no explicit name.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    /// <summary>
    /// Every property maps to an XML attribute with the same name, so XmlSerializer reads these
    /// values from the element's attributes, never from child elements. All of them are strings and
    /// are passed through without parsing or validation.
    /// </summary>
    [Serializable]
    public class rls_detail
    {
        /// <summary>
        /// 路由标签号
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("waybillNo")]
        public string waybillNo { get; set; }
        /// <summary>
        /// 始发城市代码
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("sourceCityCode")]
        public string sourceCityCode { get; set; }
        /// <summary>
        /// 目的城市代码
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("destCityCode")]
        public string destCityCode { get; set; }
        /// <summary>
        /// 目的地网点编码，未匹配到网点时，请忽略
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("destDeptCode")]
        public string destDeptCode { get; set; }
        /// <summary>
        /// 主单目的地转单网点，用于主单打印路由标签
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("destDeptCodeMapping")]
        public string destDeptCodeMapping { get; set; }
        /// <summary>
        /// 目的地网点三段码
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("destTeamCode")]
        public string destTeamCode { get; set; }
        /// <summary>
        /// 目的地中转场代，没有为空，有为对应中转场三位代码
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("destTransferCode")]
        public string destTransferCode { get; set; }
        /// <summary>
        /// 目的地路由标签
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("destRouteLabel")]
        public string destRouteLabel { get; set; }
        /// <summary>
        /// 产品名称
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("proName")]
        public string proName { get; set; }
        /// <summary>
        /// 货物类型
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("cargoTypeCode")]
        public string cargoTypeCode { get; set; }
        /// <summary>
        /// 限时类型
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("limitTypeCode")]
        public string limitTypeCode { get; set; }
        /// <summary>
        /// 快件类型
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("expressTypeCode")]
        public string expressTypeCode { get; set; }
        /// <summary>
        /// 代码
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("codingMapping")]
        public string codingMapping { get; set; }
        /// <summary>
        /// No description accompanies this flag; like the others, it is kept as the raw attribute
        /// string.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("xbFlag")]
        public string xbFlag { get; set; }
        [System.Xml.Serialization.XmlAttribute("printFlag")]
        public string printFlag { get; set; }
        /// <summary>
        /// 二维码
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("twoDimensionCode")]
        public string twoDimensionCode { get; set; }
        /// <summary>
        /// 产品编号
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("proCode")]
        public string proCode { get; set; }
        [System.Xml.Serialization.XmlAttribute("printIcon")]
        public string printIcon { get; set; }
        /// <summary>
        /// 验证码
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("checkCode")]
        public string checkCode { get; set; }
        /// <summary>
        /// 部门网点
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("destGisDeptCode")]
        public string destGisDeptCode { get; set; }
    }

    /// <summary>
    /// [Serializable] matters only to runtime serializers, since XmlSerializer maps this class
    /// through its public properties. The XmlElement on the list makes each Route element sit
    /// directly under this element, with no wrapping collection element.
    /// </summary>
    [Serializable]
    public class RouteResponse
    {
        /// <summary>
        /// With no XML attribute, this binds to a child element named exactly mailNo, so the
        /// property name is the wire name.
        /// </summary>
        public string mailNo { get; set; }
        // 多个
        [XmlElement(ElementName ="Route")]
        public List<Route> Route { get; set; }
    }

    /// <summary>
    /// Each repeated Route element under the response becomes one instance. Its three properties
    /// bind to child elements named acceptTime, remark and opcode, and all are kept as strings, so
    /// times are not parsed here.
    /// </summary>
    [Serializable]
    public class Route
    {
        public string acceptTime { get; set; }
        public string remark { get; set; }
        public string opcode { get; set; }
    }
}
