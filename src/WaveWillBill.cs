using System.Collections.Generic;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 生成运单参数
    /// </summary>
    public class ParamGetWillBill
    {
        /// <summary>
        /// 波次
        /// </summary>
        public string waveId { get; set; }
        /// <summary>
        /// 客户
        /// </summary>
        public string customerid { get; set; }
        /// <summary>
        /// 选择的快递公司
        /// </summary>
        public string carrierId { get; set; }
        /// <summary>
        /// 发运单集合
        /// </summary>
        public List<string> shippingOrderIds { get; set; }
        /// <summary>
        /// 箱数
        /// </summary>
        public int cartonqty { get; set; }

        /// <summary>
        /// 服务集合
        /// </summary>
        public List<ServiceItem> service { get; set; }
    }

    /// <summary>
    /// 服务参数
    /// </summary>
    public class ServiceItem
    {
        /// <summary>
        /// 服务名称
        /// </summary>
        public string serviceName { get; set; }
        /// <summary>
        /// 服务参数值
        /// </summary>
        public string serviceValue { get; set; }
    }

    /// <summary>
    /// 运单需要参数对象
    /// </summary>
    public class CustomsInfo
    {
        /// <summary>
        /// 订单申报金额
        /// </summary>
        public double declaredValue { get; set; }

    }
    /// <summary>
    /// 运单需要参数对象
    /// </summary>
    public class CargoDetailsItem
    {
        #region 国际运单 海关申报详情 新
        /// <summary>
        /// 金额 =物品数量*申报价值
        /// </summary>
        public double amount { get; set; }
        /// <summary>
        /// 数量 = 物品数量
        /// </summary>
        public double count { get; set; }
        /// <summary>
        /// 币种 = 币种
        /// </summary>
        public string currency { get; set; }
        /// <summary>
        /// 物品对应进口商品备案号
        /// </summary>
        public string goodPrepardNo { get; set; }
        /// <summary>
        /// hs编码
        /// </summary>
        public string hsCode { get; set; }
        /// <summary>
        /// 名称 = 产品名称
        /// </summary>
        public string name { get; set; }
        /// <summary>
        /// 物品对应料件备案号
        /// </summary>
        public string productRecordNo { get; set; }
        /// <summary>
        /// 原产国(申报)
        /// </summary>
        public string sourceArea { get; set; }
        /// <summary>
        /// 物品对应税金备案号
        /// </summary>
        public string taxNo { get; set; }
        /// <summary>
        /// 单位
        /// </summary>
        public string unit { get; set; }
        /// <summary>
        /// 重量 = 入库重量x数量
        /// </summary>
        public double weight { get; set; }

        #endregion
    }

    /// <summary>
    /// 附加信息
    /// </summary>
    public class ExtraInfoListItem
    {
        /// <summary>
        /// 属性名称
        /// </summary>
        public string attrName { get; set; }
        /// <summary>
        /// 属性值
        /// </summary>
        public string attrVal { get; set; }
    }
    /// <summary>
    /// 服务列表项
    /// </summary>
    public class ServiceListItem
    {
        /// <summary>
        /// 名称
        /// </summary>
        public string name { get; set; }
        /// <summary>
        /// 值
        /// </summary>
        public string value { get; set; }
    }

    /// <summary>
    /// 联系人
    /// </summary>
    public class ContactInfoListItem
    {
        /// <summary>
        /// 地址
        /// </summary>
        public string address { get; set; }
        /// <summary>
        /// 城市
        /// </summary>
        public string city { get; set; }
        /// <summary>
        /// 收发件人姓名
        /// </summary>
        public string contact { get; set; }
        /// <summary>
        /// 1是发件人，2收件人
        /// </summary>
        public int contactType { get; set; }
        /// <summary>
        /// 国家
        /// </summary>
        public string country { get; set; }
        /// <summary>
        /// 区/县
        /// </summary>
        public string county { get; set; }
        /// <summary>
        /// 手机号
        /// </summary>
        public string mobile { get; set; }
        /// <summary>
        /// 邮政编码
        /// </summary>
        public string postCode { get; set; }
        /// <summary>
        /// 省
        /// </summary>
        public string province { get; set; }
        /// <summary>
        /// 固定电话
        /// </summary>
        public string tel { get; set; }
        /// <summary>
        /// 单位或公司名称
        /// </summary>
        public string company { get; set; }
    }
}
