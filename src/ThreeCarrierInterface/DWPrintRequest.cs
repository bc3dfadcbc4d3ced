using System.Collections.Generic;

namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    /// <summary>
    /// Print request. Only timestamp, app_key, order_no, print_type and version are signed.
    /// access_token and sign are posted but are not part of the sign.
    /// </summary>
    public class DWPrintRequest : DWBaseRequest
    {
        /// <summary>
        /// Must be the same order number used for the waybill request.
        /// </summary>
        public string order_no { get; set; }

        /// <summary>
        /// Sent as an integer. A value left unset is posted and signed as 0.
        /// </summary>
        public int print_type { get; set; }

        /// <summary>
        /// 目前支持两个版本1和2，以区分顺丰电子面单不同版本
        /// </summary>
        public int version { get; set; }
    }

    /// <summary>
    /// Print reply. It is accepted only when code is 200 and data is not null.
    /// </summary>
    public class DWPrintReponse : DWBaseResponse
    {
        public dw_print_response data { get; set; }
    }

    /// <summary>
    /// Label data. It is serialized as a whole into PrintInfo for the label printer. The nullable
    /// fields may be missing from the reply and then serialize as null.
    /// </summary>
    public class dw_print_response
    {
        /// <summary>
        /// 脱敏订单号
        /// </summary>
        public string mask_order_no { get; set; }

        /// <summary>
        /// 商家名称
        /// </summary>
        public string consignment_name { get; set; }

        /// <summary>
        /// 面单底端时间：yyyy-MM-dd HH:mm:ss
        /// </summary>
        public string printing_time { get; set; }

        /// <summary>
        /// 运单号
        /// </summary>
        public string waybill_no { get; set; }

        /// <summary>
        /// 子单号
        /// </summary>
        public List<string> sub_waybill_no_list { get; set; }

        /// <summary>
        /// 承运商编码
        /// </summary>
        public string logistics_code { get; set; }

        /// <summary>
        /// 物流产品编码
        /// </summary>
        public string logistics_product_code { get; set; }

        /// <summary>
        /// 物流产品简称
        /// </summary>
        public string transport_code { get; set; }

        /// <summary>
        /// 目的地
        /// </summary>
        public dest_address dest_address { get; set; }

        /// <summary>
        /// 目的地收件人
        /// </summary>
        public string dest_name { get; set; }

        /// <summary>
        /// 目的地收件人手机号
        /// </summary>
        public string dest_mobile { get; set; }

        /// <summary>
        /// 收件人电话
        /// </summary>
        public string dest_tel { get; set; }

        /// <summary>
        /// 面单生成时间
        /// </summary>
        public string make_waybill_time { get; set; }

        /// <summary>
        /// 发货网点信息
        /// </summary>
        public site_info site_info { get; set; }

        /// <summary>
        /// 圈区编码_到件分拨区域编码
        /// </summary>
        public string dest_code { get; set; }

        /// <summary>
        /// 区域编码
        /// </summary>
        public string zone_code { get; set; }

        /// <summary>
        /// 集包地
        /// </summary>
        public string gathering_place { get; set; }

        /// <summary>
        /// 禁运服务类型，0：普通单，1：禁航单，2：禁运单
        /// </summary>
        public int? air_embargo { get; set; }

        /// <summary>
        /// 是否为子母件运单
        /// </summary>
        public bool sub_waybill_flag { get; set; }

        /// <summary>
        /// 保价值
        /// </summary>
        public decimal? insure_value { get; set; }

        /// <summary>
        /// 支付方式
        /// </summary>
        public string pay_method { get; set; }

        /// <summary>
        /// 商品编号
        /// </summary>
        public string article_number { get; set; }

        /// <summary>
        /// 规格 [{"value":"68#","keyName":"鞋码"}]
        /// </summary>
        public string specification { get; set; }

        /// <summary>
        /// 物流产品名称
        /// </summary>
        public string logistics_product_name { get; set; }

        /// <summary>
        /// 面单类型 ， 1-地址详情完整 2-地址详情不完整
        /// </summary>
        public int? sheet_type { get; set; }

        /// <summary>
        /// 总页数
        /// </summary>
        public int? total_number { get; set; }

        /// <summary>
        /// 当前页码
        /// </summary>
        public int? sequence_number { get; set; }

        /// <summary>
        /// 母运单号  子母件场景中的大单号，普通场景下出大面单显示
        /// </summary>
        public string mother_waybill_no { get; set; }

        /// <summary>
        /// 下载渲染数据令牌
        /// </summary>
        public string pdf_token { get; set; }

        /// <summary>
        /// 下载渲染数据url
        /// </summary>
        public string pdf_url { get; set; }

        /// <summary>
        /// 包裹预测警告，子母件不返回
        /// </summary>
        public List<string> package_warnings { get; set; }

        /// <summary>
        /// 顺丰电子面单版本，1：顺丰电子面单版本1， 2：顺丰电子面单版本2
        /// </summary>
        public int? version { get; set; }
    }

    /// <summary>
    /// Recipient address as the carrier returns it. The field names differ from those of the sender
    /// address types.
    /// </summary>
    public class dest_address
    {
        public string province { get; set; }
        public string city { get; set; }
        public string region { get; set; }
        public string country { get; set; }
        public string post_code { get; set; }
        public string detailed_address { get; set; }
    }

    /// <summary>
    /// Sort and routing codes printed on the label. All of them are kept as strings, exactly as
    /// received.
    /// </summary>
    public class site_info
    {
        public string source_sort_center_name { get; set; }
        public string original_cross_code { get; set; }
        public string original_table_trolley_code { get; set; }
        public string target_sort_center_name { get; set; }
        public string destination_cross_code { get; set; }
        public string destination_table_trolley_code { get; set; }
        public string site_name { get; set; }
        public string road { get; set; }
        public string limit_type_code { get; set; }
        public string pro_code { get; set; }
        public string dest_deptCode { get; set; }
        public string coding_mapping { get; set; }
        public string dest_route_label { get; set; }
    }
}
