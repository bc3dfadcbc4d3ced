namespace SCM.WMS7.Service.ThreeCarrierInterface
{
    /// <summary>
    /// 获取pdf_info返回
    /// </summary>
    public class pdf_info
    {
        /// <summary>
        /// 订单号
        /// </summary>
        public string order_serial_no { get; set; }
        /// <summary>
        /// 电商用户
        /// </summary>
        public string partner_id { get; set; }
        /// <summary>
        /// 电商订单号
        /// </summary>
        public string partner_orderid { get; set; }
        /// <summary>
        /// 快件单号
        /// </summary>
        public string mailno { get; set; }
        /// <summary>
        /// 使用的下单单号
        /// </summary>
        public string mailno_used { get; set; }
        /// <summary>
        /// 订单类型
        /// </summary>
        public string order_type { get; set; }
        /// <summary>
        /// 状态
        /// </summary>
        public string status { get; set; }
        /// <summary>
        /// 寄件人姓名
        /// </summary>
        public string sender_name { get; set; }
        /// <summary>
        /// 寄件人电话
        /// </summary>
        public string sender_phone { get; set; }
        /// <summary>
        /// 寄件人手机
        /// </summary>
        public string sender_mobile { get; set; }
        /// <summary>
        /// 寄件营业部
        /// </summary>
        public string sender_branch { get; set; }
        /// <summary>
        /// 寄件人地址编码
        /// </summary>
        public string sender_area_ids { get; set; }
        /// <summary>
        /// 寄件人地址名称
        /// </summary>
        public string sender_area_names { get; set; }
        /// <summary>
        /// 寄件人详细地址
        /// </summary>
        public string sender_address { get; set; }
        /// <summary>
        /// 发件人邮编
        /// </summary>
        public string sender_postcode { get; set; }
        /// <summary>
        /// 发件人公司名称
        /// </summary>
        public string sender_company { get; set; }
        /// <summary>
        /// 收件人姓名
        /// </summary>
        public string receiver_name { get; set; }
        /// <summary>
        /// 收件人电话
        /// </summary>
        public string receiver_phone { get; set; }
        /// <summary>
        /// 收件人手机
        /// </summary>
        public string receiver_mobile { get; set; }
        /// <summary>
        /// 派件营业部
        /// </summary>
        public string receiver_branch { get; set; }
        /// <summary>
        /// 收件人地址编码
        /// </summary>
        public string receiver_area_ids { get; set; }
        /// <summary>
        /// 收件人地址名称
        /// </summary>
        public string receiver_area_names { get; set; }
        /// <summary>
        /// 收件人详细地址
        /// </summary>
        public string receiver_address { get; set; }
        /// <summary>
        /// 收件人邮编
        /// </summary>
        public string receiver_postcode { get; set; }
        /// <summary>
        /// 收件人公司名称
        /// </summary>
        public string receiver_company { get; set; }
        /// <summary>
        /// 收寄网点
        /// </summary>
        public string node_id { get; set; }
        /// <summary>
        /// 创建时间
        /// </summary>
        public string create_time { get; set; }
        /// <summary>
        /// 代收款金额
        /// </summary>
        public string collection_value { get; set; }
        /// <summary>
        /// 结账方式
        /// </summary>
        public string zffs { get; set; }
        /// <summary>
        /// 重量
        /// </summary>
        public string weight { get; set; }
        /// <summary>
        /// 保价
        /// </summary>
        public string value { get; set; }
        /// <summary>
        /// 体积
        /// </summary>
        public string size { get; set; }
        /// <summary>
        /// 运费
        /// </summary>
        public string freight { get; set; }
        /// <summary>
        /// 保价费
        /// </summary>
        public string premium { get; set; }
        /// <summary>
        /// 其它费用
        /// </summary>
        public string other_charges { get; set; }
        /// <summary>
        /// 备注
        /// </summary>
        public string remark { get; set; }
        /// <summary>
        /// 自定义一
        /// </summary>
        public string cus_area1 { get; set; }
        /// <summary>
        /// 自定义二
        /// </summary>
        public string cus_area2 { get; set; }
        /// <summary>
        /// 自定义三
        /// </summary>
        public string cus_area3 { get; set; }
        /// <summary>
        /// 状态备注
        /// </summary>
        public string status_remark { get; set; }
        /// <summary>
        /// 一段码
        /// </summary>
        public string one_code { get; set; }
        /// <summary>
        /// 二段码
        /// </summary>
        public string two_code { get; set; }
        /// <summary>
        /// 三段码
        /// </summary>
        public string three_code { get; set; }
        /// <summary>
        /// 包装物
        /// </summary>
        public string four_code { get; set; }
        /// <summary>
        /// 包裹内物 
        /// </summary>
        public string package_wd { get; set; }
        /// <summary>
        /// 可选服务
        /// </summary>
        public string options { get; set; }
        /// <summary>
        /// 交易编码
        /// </summary>
        public string trade_code { get; set; }
        /// <summary>
        /// DORVARO 标记
        /// </summary>
        public string dorvaro_flag { get; set; }
        /// <summary>
        /// 包裹内物缩写
        /// </summary>
        public string package_wdjc { get; set; }
        /// <summary>
        /// 收件省标记 
        /// </summary>
        public string receiver_flag { get; set; }
        /// <summary>
        /// 业务类型 
        /// </summary>
        public string extend_field5 { get; set; }
        /// <summary>
        /// 收件人城市二 
        /// </summary>
        public string shi1 { get; set; }
        /// <summary>
        /// 收件人省份二 
        /// </summary>
        public string sheng1 { get; set; }
        /// <summary>
        /// 收件人城市 
        /// </summary>
        public string shi2 { get; set; }
        /// <summary>
        /// 收件人省份 
        /// </summary>
        public string sheng2 { get; set; }
        /// <summary>
        /// 大头笔省份
        /// </summary>
        public string innerProvinceName { get; set; }
        /// <summary>
        /// 收件分拨网点 
        /// </summary>
        public string receiver_branch_jc { get; set; }
        /// <summary>
        /// 发件分拨网点 
        /// </summary>
        public string sender_branch_jc { get; set; }
        /// <summary>
        /// 条形码 
        /// </summary>
        public string mailno_barcode { get; set; }
        /// <summary>
        /// 大头笔
        /// </summary>
        public string tname { get; set; }
        /// <summary>
        /// 白马大头笔
        /// </summary>
        public string baima_tname { get; set; }
        /// <summary>
        /// 大格口
        /// </summary>
        public string position { get; set; }
        /// <summary>
        /// 大格口编码
        /// </summary>
        public string bigpen_code { get; set; }
        /// <summary>
        /// 小格口口号
        /// </summary>
        public string lattice_mouth_no { get; set; }
        /// <summary>
        /// 分格口编码
        /// </summary>
        public string dispatch_code { get; set; }
        /// <summary>
        /// 分格口口号
        /// </summary>
        public string position_no { get; set; }
        /// <summary>
        /// 二维码地址
        /// </summary>
        public string qrcode { get; set; }
        /// <summary>
        /// 分拣口
        /// </summary>
        public string position_zz { get; set; }
        /// <summary>
        /// 推荐使用物流商
        /// </summary>
        public string tp_status { get; set; }
        /// <summary>
        /// 内件 (可用作库号) 
        /// </summary>
        public string nb_ckh { get; set; }
        /// <summary>
        /// 回执面单条码
        /// </summary>
        public string receiptNo { get; set; }
        /// <summary>
        ///一段码(回邮)
        /// </summary>
        public string receiptOne { get; set; }
        /// <summary>
        ///二段码(回邮)
        /// </summary>
        public string receiptTwo { get; set; }
        /// <summary>
        ///三段码(回邮)
        /// </summary>
        public string receiptThree { get; set; }
        /// <summary>
        ///四段码(回邮)
        /// </summary>
        public string receiptFour { get; set; }
        /// <summary>
        ///物品类型(回邮)
        /// </summary>
        public string receiptPackage { get; set; }
    }
}
