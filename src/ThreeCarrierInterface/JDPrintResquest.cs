using System.Collections.Generic;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    /// <summary>
    /// The nested classes mirror the reply's JSON keys. Newtonsoft binds by property name, so each
    /// name must match the key in the reply.
    /// </summary>
    public class BigShotReponse
    {
        /// <summary>
        /// The name must equal the reply's root key exactly as sent, or the whole payload
        /// deserializes to null.
        /// </summary>
        public getbigshot jingdong_ldop_alpha_vendor_bigshot_query_responce { get; set; }

    }

    public class getbigshot
    {
        public string code { get; set; }

        public resultInfos resultInfo { get; set; }
    }
    public class resultInfos
    {
        public datas data { get; set; }

        public string statusMessage { get; set; }
    }
    public class datas
    {
        /// <summary>
        /// 目的分拣中心品牌简称
        /// </summary>
        public string toBranchName { get; set; }
        /// <summary>
        /// 二程运单目的分拣中心7位编码
        /// </summary>
        public string secondSectionCode { get; set; }
        /// <summary>
        /// 运单号
        /// </summary>
        public string waybillCode { get; set; }
        /// <summary>
        /// 发货分拣中心品牌简称
        /// </summary>
        public string fromBranchName { get; set; }
        /// <summary>
        /// 目的分拣中心7位编码
        /// </summary>
        public string thirdSectionCode { get; set; }
        public string gatherCenterCode { get; set; }
        /// <summary>
        /// 大客户全称
        /// </summary>
        public string bigShotName { get; set; }
        /// <summary>
        /// 汇歌中心品牌简称
        /// </summary>
        public string gatherCenterName { get; set; }
        /// <summary>
        /// 大客户编号
        /// </summary>
        public string bigShotCode { get; set; }

    }

    /// <summary>
    /// Built by BuilderRequestPrintStr and serialized with null members omitted. key is a new GUID
    /// on every call.
    /// </summary>
    public class JDPrintData
    {
        /// <summary>
        /// 请求标识
        /// </summary>
        public string key { get; set; }
        /// <summary>
        /// 标识不同类型的报文业务 PRINT：面单业务（010101，010102）
        /// </summary>
        public string orderType { get; set; }
        /// <summary>
        /// 打印参数集合
        /// </summary>

        public parameters parameters { get; set; }
    }
    /// <summary>
    /// 打印参数集合
    /// </summary>
    public class parameters
    {
        /// <summary>
        /// 打印机的名称，京东提供的打印机时为010101,010102
        /// </summary>
        public string printName { get; set; }
        /// <summary>
        /// 面单打印模版，如果是010101 为热敏打印模版 为LodopPrintV2.jmx
        /// </summary>
        public string tempUrl { get; set; }
        /// <summary>
        /// 打印数据对象
        /// </summary>

        public List<string> printData { get; set; }
    }
}
