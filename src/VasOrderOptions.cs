namespace SCM.WMS7.Service
{
    ///<summary>
    /// 加工单相关配置项类,以类的形式方便取配置项数据
    ///<summary>
    public class VasOrderOptions
    {
        ///<summary>
        /// 此处仅为示例，请按实际情况使用
        ///<summary>
        public string LotAttr14 { get; set; }
    }
}
